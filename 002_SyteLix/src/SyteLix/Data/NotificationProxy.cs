using SyteLix.Data.Configurations;
using SyteLix.Data.Repositories;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace SyteLix.Data
{
    public class NotificationProxy : ProxyBase, INotificationProxy
    {


        public async Task<string> sendMoramessage(string username, string password, string mobile, string message, string sendername, string unicodetpe)
        {
            // The mobile number and message are URL-encoded and joined into the query string, and
            // the other method arguments are not used in the URL.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.mora-sa.com/api/v1/sendsms?" + "api_key=YOUR_API_KEY&username=SYTELIX&message=" + WebUtility.UrlEncode(message) + "&sender=SYTELIX&numbers=" + WebUtility.UrlEncode(mobile) + "&response=text");
            request.Method = "GET";
            request.ContentType = "application/x-www-form-urlencoded";

            string smsResult;
            // GetResponse is a blocking call, even though this method is async.
            using (var reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
            {
                smsResult = reader.ReadToEnd();
                reader.Close();
            }

            return smsResult;

        }

    }
}
