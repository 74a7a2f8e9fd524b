using System.Web.Script.Serialization;
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace ExcelWsSession
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class Authenticator
    {
        /// <summary>
        /// Returns an HMAC header
        /// </summary>
        /// <param name="username">The user's NetID</param>
        /// <param name="password">The user's password</param>
        /// <param name="url">The requested URI including HTTP method</param>
        /// <param name="actor">The person to act as</param>
        /// <returns></returns>
        public string AuthHeader(string username, string password, string url, string actor = null)
        {
            //get AUTH token
            AuthToken auth = GetAuthToken(username, password);

            // Check for valid object
            if (auth == null)
            {
                // A failed login comes back as this text in place of a header, not as an
                // exception, so callers must check for it.
                return "Invalid Username or Password";
            }

            //get timestamp
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            //build the plain text string
            string plainText = url + timestamp;

            //encode key and plaintext
            byte[] keyByte = Encoding.UTF8.GetBytes(auth.SharedSecret);
            byte[] plainTextByte = Encoding.UTF8.GetBytes(plainText);

            //create the hasher
            HMACSHA512 hmacSha512 = new HMACSHA512(keyByte);

            //get the hmacsha512 bytes
            byte[] hashMessage = hmacSha512.ComputeHash(plainTextByte);

            //get the base64 string from the hashmessage bytes
            string base64Hash = Convert.ToBase64String(hashMessage);

            //build the request
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.Substring(url.IndexOf("http", StringComparison.OrdinalIgnoreCase)));
            request.Method = "GET";

            //return the header
            string header = "URL-Encoded-WsSession-Key " + auth.ApiKey + "," + base64Hash + "," + timestamp;
            if (actor != null)
            {
                header += "," + actor;
            }
            return header;
        }

        /// <summary>
        /// Gets an AUTH token from the ws server
        /// </summary>
        /// <param name="username">The username of the person</param>
        /// <param name="password">The password of the person</param>
        /// <returns>The AUTH token with valid key strings</returns>
        private AuthToken GetAuthToken(string username, string password)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("WSSESSION_URL") ?? "https://ws.university.example/authentication/services/rest/v1/ws/session");

            request.Method = "POST";
            // Percent-encoding keeps an '&' or '=' in the password from splitting the form fields.
            // A null becomes an empty value.
            string data = string.Format("netId={0}&password={1}&timeout=1",
                Uri.EscapeDataString(username ?? string.Empty),
                Uri.EscapeDataString(password ?? string.Empty));

            System.IO.Stream stream = request.GetRequestStream();
            StreamWriter writer = new StreamWriter(stream);

            writer.Write(data);
            // Closing the writer flushes and ends the request body, which must happen before
            // GetResponse.
            writer.Close();

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError)
            {
                // Only HTTP error statuses count as a bad login. Timeouts and connection failures
                // still throw to the caller.
                return null;
            }

            stream = response.GetResponseStream();

            StreamReader reader = new StreamReader(stream);

            string tokenString = reader.ReadToEnd();

            JavaScriptSerializer serializer = new JavaScriptSerializer();

            // JavaScriptSerializer binds by property name, not by the DataMember names.
            return serializer.Deserialize<AuthToken>(tokenString);                      
        }
    }

    /// <summary>
    /// Contains information about a WsSession AuthToken
    /// </summary>
    [DataContractAttribute()]
    public class AuthToken
    {
        [DataMemberAttribute(Name = "personId")]
        public string PersonId { get; set; }
        [DataMemberAttribute(Name = "expireDate")]
        public DateTime ExpireDate { get; set; }
        [DataMemberAttribute(Name = "apiKey")]
        public string ApiKey { get; set; }
        [DataMemberAttribute(Name = "sharedSecret")]
        public string SharedSecret { get; set; }
    }
}
