/*
 * Wraps a Drupal-backed REST server in static async methods. Each call builds a fresh HttpClient,
 * and most send Basic auth built from the supplied user or from global.loggedUser. Reads go
 * through GetDataFromDrupalService, which returns the raw body or an empty string. The typed
 * getters then deserialize that body with Newtonsoft.Json. The submit methods serialize a payload,
 * POST it and return the raw reply, which GetNodeResponse or GetImageResponse can parse. Every
 * method catches all exceptions, so callers see failure only as false, an empty string, null or,
 * when filtering, the unfiltered input.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using TorraLin.JsonClasses;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorraLin
{
    class JsonService
    {

		/// <summary>
		/// Read each time a client is created, so a change affects only later calls; SubmitImage
		/// does not set it and keeps HttpClient's default timeout.
		/// </summary>
		public static int timeoutSeconds = 15;

        #region Drupal services

        /// <summary>
        /// The status code is never checked, so any completed request with a non-empty body, error
        /// pages included, counts as online. A timeout or network error throws and is caught,
        /// giving false.
        /// </summary>
        public async static Task<bool> IsServerOnline()
        {
            try
            {
                using HttpClient httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                var httpResponse = await httpClient.GetAsync(global.isServerOnlineURL);
				if (httpResponse != null)
				{
					string sessionToken = await httpResponse.Content.ReadAsStringAsync();
					if (!string.IsNullOrEmpty(sessionToken))
					{
						return true;
					}
				}
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Checks the given credentials, not global.loggedUser, by fetching the logged-user info
        /// with them. The result is true only when the body deserializes to a UserInfoBasic whose
        /// name is non-empty. The outcome rests on the body's content rather than on the HTTP
        /// status.
        /// </summary>
        public async static Task<bool> IsUserValid(Model.Users _user)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                    // Basic auth token is "username:password" as UTF-8 bytes, then Base64; for
                    // example "ann:pw" becomes "YW5uOnB3".
                    var authToken = Encoding.UTF8.GetBytes(_user.Username + ":" + _user.Password);
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
                    var httpResponse = await httpClient.GetAsync(global.GetLoggedUserInfoURL());

                    if (httpResponse != null)
				    {
                	    string userInfoJson = await httpResponse.Content.ReadAsStringAsync();

                	    if (!string.IsNullOrEmpty(userInfoJson))
					    {
                		    UserInfoBasic uInfo = JsonConvert.DeserializeObject<UserInfoBasic>(userInfoJson);

                		    if (uInfo != null && !string.IsNullOrEmpty(uInfo.name))
                		    {
                    		    return true;
                		    }
					    }
				    }
                }
            }
			catch (Exception)
			{
			}

            return false;
        }

        /// <summary>
        /// Returns the body whatever the status code, so callers may receive an error payload as
        /// text. Any exception, such as a timeout or a bad URL, yields "", which the getters below
        /// treat as no data.
        /// </summary>
        public async static Task<string> GetDataFromDrupalService(string queryString)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {

                    httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

                    // Uses the logged-in user, so global.loggedUser must be set before any call
                    // here. Otherwise the exception is caught and "" is returned.
                    var authToken = Encoding.UTF8.GetBytes(global.loggedUser.Username + ":" + global.loggedUser.Password);
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));

                    // The response is disposed once its body has been read into a string.
                    using (var httpResponse = await httpClient.GetAsync(queryString))
                    {
                        if (httpResponse != null)
                        {
                            return await httpResponse.Content.ReadAsStringAsync();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Get Logged User Info Basic
        /// </summary>
        public async static Task<UserInfoBasic> GetUserInfoBasic()
        {
            try
            {
                string _userInfoBasic = await GetDataFromDrupalService(global.GetLoggedUserInfoURL());

                // An empty fetch result skips deserialization and ends in null. A non-JSON body
                // throws inside DeserializeObject and is caught, also giving null.
                if (_userInfoBasic != string.Empty)
                {
                    return JsonConvert.DeserializeObject<UserInfoBasic>(_userInfoBasic);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Get User Info
        /// </summary>
        public async static Task<UserInfo> GetUserInfo(string _uid)
        {
            try
            {
                string _userInfo = await GetDataFromDrupalService(global.GetUserInfoURL(_uid));

                if (_userInfo != string.Empty)
                {
                    return JsonConvert.DeserializeObject<UserInfo>(_userInfo);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

		/// <summary>
		/// Get forms list
		/// </summary>
		public async static Task<Dictionary<string, string>> GetFormsList()
		{
			try
			{
				// The body is expected to be an object of objects, flattened one level. For
				// example {"a":{"x":"X"},"b":{"y":"Y"}} becomes {x:X, y:Y}, and the group names
				// are dropped.
				string jsonContent = await GetDataFromDrupalService(global.GetContentTypesURL(global.loggedUser.Uid));

				var rootDictionary = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(jsonContent);

				if (rootDictionary != null)
				{
					var flatDictionary = new Dictionary<string, string>();
					foreach (var rootDictionaryPair in rootDictionary)
					{
						if (rootDictionaryPair.Value != null)
						{
							foreach (var subPair in rootDictionaryPair.Value)
							{
								// Add throws on an inner key that repeats across groups. That
								// exception is caught, so the whole method returns null rather
								// than a partial list.
								flatDictionary.Add(subPair.Key, subPair.Value);
							}
						}
					}
					return flatDictionary;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

        /// <summary>
        /// Get Content Type Controls Raw
        /// </summary>
        public async static Task<IDictionary<string, ControlNew>> GetContentTypeControlsNew(string _contentTypeMachineName)
        {
            try
            {
                string _controlsRaw = await GetDataFromDrupalService(global.GetContentTypeControlsURL(_contentTypeMachineName));

                // The response must be a JSON object with a "content" property. If that property
                // is missing, GetValue gives null and ToString throws. If the body is empty, Parse
                // throws. Either way the method returns null.
                string _content = JObject.Parse(_controlsRaw).GetValue("content").ToString();

                if (_content != string.Empty)
                {
                    return JsonConvert.DeserializeObject<IDictionary<string, ControlNew>>(_content);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Sorts by weight ascending, then keeps only keys containing "field", with a
        /// case-sensitive match. For example title(0), field_b(2), field_a(1) gives field_a,
        /// field_b. If any value is null, reading its weight throws, and the input is returned
        /// unfiltered.
        /// </summary>
        public static IDictionary<string, ControlNew> FilterAndOrderControlsNew(IDictionary<string, ControlNew> _controlsRaw, bool isAutocompleteTags = false)
        {
            try
            {
                return _controlsRaw.OrderBy(c => c.Value.weight)
                               .Where(c => c.Key.Contains("field"))
                               .ToDictionary(c => c.Key, c => c.Value);
            }
            catch (Exception)
            {
            }
            return _controlsRaw;
        }

        /// <summary>
        /// Get Drupal Node Details
        /// </summary>
        public async static Task<IDictionary<string, List<DrupalNodeDetails>>> GetDrupalNodeDetails(string _nodeID)
        {
            try
            {
                // The result is keyed by the top-level property names of the node JSON. It stays
                // null when the body is empty.
                IDictionary<string, List<DrupalNodeDetails>> _controlValues = null;
                string nodeContent = await GetDataFromDrupalService(global.GetDrupalNodeURL(_nodeID));
                if (nodeContent != string.Empty)
                {
                    _controlValues = JsonConvert.DeserializeObject<IDictionary<string, List<DrupalNodeDetails>>>(nodeContent);
                }
                return _controlValues;
            }
            catch (Exception)
            {
            }
            return null;
        }

        public async static Task<string> SubmitNode(SubmitNode _submitNode)
        {
            try
            {
                // If serialization failed, the helper returns "", and the POST is still sent with
                // an empty body.
                var content = new StringContent(CreateSubmitNodeDataInJsonFormat(_submitNode),
                                               Encoding.UTF8,
                                               "application/hal+json");


                using (HttpClient httpClient = new HttpClient())
                {
                    // Replaces the type set in the constructor, so the request goes out as plain
                    // application/json with no charset parameter.
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

                    var authToken = Encoding.UTF8.GetBytes(global.loggedUser.Username + ":" + global.loggedUser.Password);
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));

                    var httpResponse = await httpClient.PostAsync(global.submitNodeURL, content);
                    // Only the presence of content is checked, not the status code. The server's
                    // reply, success or error, is returned for GetNodeResponse to parse.
                    if (httpResponse.Content != null)
                    {
                        return await httpResponse.Content.ReadAsStringAsync();
                    }

                }

            }
            catch (Exception)
            {
            }
            return "";
        }

        private static string CreateSubmitNodeDataInJsonFormat(SubmitNode _submitNode)
        {
            try
            {
                // Indented output with null properties omitted, so the server receives only the
                // fields set on the payload.
                return JsonConvert.SerializeObject(_submitNode, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Image saving and retrieving
        /// </summary>
        public async static Task<string> SubmitImage(SubmitImage _submitImage)
        {
            try
            {
                var content = new StringContent(CreateSubmitImageDataInJsonFormat(_submitImage),
                                               Encoding.UTF8,
                                               "application/hal+json");


                using (HttpClient httpClient = new HttpClient())
                {
                    var authToken = Encoding.UTF8.GetBytes(global.loggedUser.Username + ":" + global.loggedUser.Password);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/hal+json");
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/hal+json"));
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));

                    var httpResponse = await httpClient.PostAsync(global.submitImageURL, content);
                    if (httpResponse.Content != null)
                    {
                        return await httpResponse.Content.ReadAsStringAsync();
                    }

                }

            }
            catch (Exception)
            {
            }
            return "";
        }

        private static string CreateSubmitImageDataInJsonFormat(SubmitImage _submitImage)
        {
            try
            {
                return JsonConvert.SerializeObject(_submitImage, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });

            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Parses the string SubmitImage returns. Empty input returns null directly. Null or
        /// malformed input makes DeserializeObject throw, which is caught, so the result is also
        /// null.
        /// </summary>
        public static ImageResponse GetImageResponse(string _json)
        {
            try
            {
                if (_json != string.Empty)
                {
                    return JsonConvert.DeserializeObject<ImageResponse>(_json);

                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Counterpart for SubmitNode replies, with the same null rules: empty, null or malformed
        /// input yields null.
        /// </summary>
        public static NodeResponse GetNodeResponse(string _json)
        {
            try
            {
                if (_json != string.Empty)
                {
                    return JsonConvert.DeserializeObject<NodeResponse>(_json);

                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// There is no empty-body check here. A failed fetch or a body that is not a JSON array
        /// ends in null, either from deserialization or through the catch.
        /// </summary>
        public async static Task<List<ParagraphMappings>> GetTerms(string _contentTypeMachineName)
        {
            try
            {
                string _terms = await GetDataFromDrupalService(global.GetContentTermsURL(_contentTypeMachineName));

                return JsonConvert.DeserializeObject<List<ParagraphMappings>>(_terms);
            }
            catch (Exception)
            {
            }
            return null;
        }

        #endregion
    }
}
