using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Telnenia.Norrevan.Api.Extensions.ResponseModule
{
    /// <summary>
    /// Erro devolvido pelo serviço em uma resposta sem sucesso; Code traz a mensagem.
    /// </summary>
    public class GCError
    {
        public string Code { get; set; }
    }
}

namespace Telnenia.Norrevan.Api.Extensions.ConverterModule
{
    /// <summary>
    /// Lê e escreve as datas do serviço no formato dd/MM/yyyy.
    /// </summary>
    public class CustomDateConverter : JsonConverter
    {
        private const string DATE_FORMAT = "dd/MM/yyyy";

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            if (reader.Value is DateTime date)
                return date;
            return DateTime.ParseExact(reader.Value.ToString(), DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((DateTime)value).ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
        }
    }
}
