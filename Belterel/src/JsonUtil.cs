using System;
using System.Dynamic;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace Belterel
{
    /// <summary>
    /// Serializar y deserializar JSON
    /// </summary>
    public static class JsonUtil
    {
        /// <summary>
        /// Reports the serializer's default limit, not the Int32.MaxValue used by the methods
        /// below.
        /// </summary>
        public static int MaxJsonLength
        {
            get
            {
                return (new JavaScriptSerializer()).MaxJsonLength;
            }
        }

        /// <summary>
        /// Convierte un objeto cualquiera en su representación JSON en forma de cadena
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string Serialize(object obj)
        {
            var ser = new JavaScriptSerializer();
            // Raised so large payloads do not exceed the serializer's default length limit.
            ser.MaxJsonLength = Int32.MaxValue;
            return ser.Serialize(obj);
        }

        /// <summary>
        /// Parsea un string JSON y lo convierte en un diccionario de strings y objetos
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static object  Parse(string json)
        {
            var ser = new JavaScriptSerializer();
            ser.MaxJsonLength = Int32.MaxValue;
            // JavaScriptSerializer yields Dictionary<string, object> for JSON objects and object[]
            // for arrays.
            var dyn = ser.Deserialize<dynamic>(json);
            return dyn;
        }

        public static T Parse<T>(string json)
        {
            var ser = new JavaScriptSerializer();
            ser.MaxJsonLength = Int32.MaxValue;
            return ser.Deserialize<T>(json);
        }


    }
}
