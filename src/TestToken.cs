using System;
using Newtonsoft.Json;

namespace Selmemex
{
    class TestToken
    {
        /// <summary>
        /// Converts base64url to standard base64. A length of 22 gets "==" to reach 24; 23 gets
        /// "="; a remainder of 1 is not padded and FromBase64String throws.
        /// </summary>
        static byte[] Base64UrlDecode(string input)
        {
            string output = input.Replace("-", "+").Replace("_", "/"); // Base 64 Encoding with URL and Filename Safe Alphabet
            switch (output.Length % 4) // Pad with trailing '='s
            {
                case 2:
                    output += "==";
                    break; // Two pad chars
                case 3:
                    output += "=";
                    break; // One pad char
            }
            return Convert.FromBase64String(output); // Standard base64 decoder
        }

        static bool CheckTokenExpiration(string payload)
        {
            dynamic jsonObj = JsonConvert.DeserializeObject(payload);
            // A token without exp counts as not expired.
            if (jsonObj.exp == null)
            {
                Export.addLog("CheckTokenExpiration: expiration = false");
                return false;
            }
            else
            {
                // exp is in Unix seconds UTC; the token stays valid through the expiry second
                // itself.
                DateTimeOffset expirationTime = DateTimeOffset.FromUnixTimeSeconds((long)jsonObj.exp);
                return DateTimeOffset.UtcNow > expirationTime;
            }
        }

        /// <summary>
        /// Only the expiry claim is checked. A null token or one with fewer than two dot-separated
        /// parts throws, leaving the caller's catch to handle it.
        /// </summary>
        public static bool ValidateToken(string jwtToken)
        {
            string[] tokenParts = jwtToken.Split('.'); // Split at '.'
                                                       // tokenParts[0] -- header field part of the token
                                                       // tokenParts[1] -- payload part of the token
                                                       // tokenParts[2] -- signature part of the token
            string payload = tokenParts[1]; // Decode second part for an example
            
            bool tokenExpired = CheckTokenExpiration(System.Text.Encoding.UTF8.GetString(Base64UrlDecode(payload)));
            
            return !tokenExpired;
        }     
    }
}
