using System;

namespace Brarovo.Front.Api.UzFiscalModuleSicNt.Serializers
{
    /// <summary>
    /// Этот атрибут сообщает, к какому API-методу принадлежит маршалируемый объект,
    /// представляющий параметры запроса
    /// </summary>
    public class JsonToRpcCommandAttribute : Attribute
    {
        public readonly string CommandName;

        public JsonToRpcCommandAttribute(string commandName)
        {
            CommandName = commandName;
        }
    }
}
