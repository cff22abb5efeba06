using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Smule
{
    public static class Helper
    {
        static readonly HttpClient httpClient = new HttpClient();

        // The characters no file name can hold on the phones the app runs on or the PCs the files
        // are copied to.
        static readonly char[] invalidFileNameChars = Path.GetInvalidFileNameChars().Union("\"<>|:*?\\/").ToArray();

        /// <summary>
        /// The page's body, whatever its status, or string.Empty when the request fails.
        /// </summary>
        public static async Task<string> GetWebAsync(string url)
        {
            try
            {
                using (HttpResponseMessage response = await httpClient.GetAsync(url))
                {
                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
                return string.Empty;
            }
        }

        public static string MakeValidFileName(string name)
        {
            return new string(name.Select(c => invalidFileNameChars.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        }
    }
}
