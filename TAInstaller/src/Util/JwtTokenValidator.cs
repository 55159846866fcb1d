/*
 * Parses a JWT string and deserializes its payload into JwtTokenPayload. ValidateToken succeeds
 * only when the handler can read the token and the payload JSON deserializes to a non-null object,
 * which it then marks with HasVaildPayload = true.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using Newtonsoft.Json;
using TAInstaller.Model;

namespace TAInstaller.Util
{
    public sealed class JwtTokenValidator
    {
        readonly string _jwtToken;
        public JwtTokenValidator(string jwtToken)
        {
            // Only null is rejected here; an empty or malformed string is accepted and makes
            // ValidateToken return false.
            _jwtToken = jwtToken ?? throw new ArgumentNullException($"value 'jwtToken' can't be null/empty");
        }

        public bool ValidateToken(out JwtTokenPayload tokenPayload)
        {
            tokenPayload = null;
            var handler = new JwtSecurityTokenHandler();
            if (!handler.CanReadToken(_jwtToken))
            {
                Log.Warning($"Unable to read token");
                return false;
            }
            var jsonWebToken = handler.ReadToken(_jwtToken) as JwtSecurityToken;
            if (jsonWebToken != null)
            {
                var jsonWebTokenString = jsonWebToken;
                if (jsonWebToken != null)
                {
                    var headerString = JsonConvert.SerializeObject(jsonWebTokenString.Header)?.Replace("\r\n", string.Empty)?.Replace(" ", string.Empty);
                    // Relies on JwtSecurityToken.ToString() producing the header JSON, a dot and
                    // the payload JSON. Removing the header, re-serialized without spaces or line
                    // breaks, together with the dot leaves only the payload JSON.
                    var payloadString = jsonWebToken.ToString()?.Replace(headerString + ".", string.Empty)?.Replace("\r\n", string.Empty) ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(payloadString))
                    {
                        tokenPayload = JsonConvert.DeserializeObject<JwtTokenPayload>(payloadString);
                        if (tokenPayload != null)
                        {
                            tokenPayload.HasVaildPayload = true;
                            return true;
                        }
                        // A null deserialization result leaves an empty payload whose
                        // HasVaildPayload keeps its default, and the method returns false. Earlier
                        // failures leave tokenPayload null.
                        tokenPayload = new JwtTokenPayload();
                    }
                }
            }

            return false;
        }
    }
}
