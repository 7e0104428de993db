using System.Text;
using System.Web.Script.Serialization;

namespace FenriLix
{
    internal static class Json
    {
        // JavaScriptSerializer matches the JSON's camelCase names to the properties ignoring case.
        public static T Parse<T>(byte[] data)
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(Encoding.UTF8.GetString(data));
        }
    }
}
