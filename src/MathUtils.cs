/*
 * Extension helpers that scale money and amounts to whole integers for JSON, with money ×100 and
 * amounts ×1000, and that extract the VAT included in a sale line's sum, rounded to two decimals.
 */
using System;
using Brarovo.Front.Api.Data.Device.Tasks;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt
{
    public static class MathUtils
    {
        public static long MoneyToJson(this decimal sum)
        {
            // Math.Round uses banker's rounding here, so 12.345 becomes 1234.5 and then 1234.
            return (long)Math.Round(sum * 100m);
        }

        public static long AmountToJson(this decimal amount)
        {
            return (long)Math.Round(amount * 1000m);
        }

        public static decimal GetVatSum(this ChequeSale sale)
        {
            var vat = sale.Vat.GetValueOrDefault();
            // VAT is taken out of a gross sum: with Vat 12 and Sum 112, 12 × 112 / 112 = 12.00; a
            // missing Vat or Sum counts as 0.
            return Math.Round(vat * sale.Sum.GetValueOrDefault() / (100m + vat), 2, MidpointRounding.AwayFromZero);
        }
    }
}
