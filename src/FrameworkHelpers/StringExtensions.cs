/*
 * Lets nullable strings call string.IsNullOrEmpty as an extension method.
 */
namespace Brarovo.Front.Api.UzFiscalModuleSicNt.FrameworkHelpers
{
    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string? str)
        {
            return string.IsNullOrEmpty(str);
        }
    }
}
