// Stand-in for the JsonData.Contains(string) that LitJson 0.19.0 lacks: hands on to ContainsKey.
namespace LitJson
{
    public static class JsonDataContainsExtension
    {
        public static bool Contains(this JsonData data, string key) => data.ContainsKey(key);
    }
}
