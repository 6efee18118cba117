using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CryptoStopperUpdateService.APIService
{
    /// <summary>
    /// Sends requests to the portal.
    /// </summary>
    public class ApiService
    {
        private static readonly ApiService instance = new ApiService();
        private readonly HttpClient client = new HttpClient();

        public static ApiService GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Posts body as JSON to url and returns the answer's text.
        /// </summary>
        public async Task<string> SendPostRequest(string url, object body)
        {
            var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await client.PostAsync(url, content))
            {
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
