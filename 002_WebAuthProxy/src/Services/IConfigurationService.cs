/*
 * Contract for the admin configuration services, plus the data-contract types that the handlers
 * serialize to JSON. Only members marked DataMember appear in that output.
 */
using System.Runtime.Serialization;

namespace WebAuthProxy.Services
{
    public interface IConfigurationService
    {
        UsersResponse GetAllUsersHtmlEncoded();

        ApiKeyInfo GetUserApiKey(string email, int id);
    }

    [DataContract]
    public class ApiKeyInfo
    {
        [DataMember]
        public int Id { get; set; }
        /// <summary>
        /// Holds the key on success, or an error or refusal message when Success is false.
        /// </summary>
        [DataMember]
        public string ApiKey { get; set; }
        [DataMember]
        public bool Success { get; set; }
    }

    [DataContract]
    public class UsersResponse
    {
        [DataMember]        
        public bool Success { get; set; }
        [DataMember]        
        public UserInfo[] Users { get; set; }
        [DataMember]        
        public string Error { get; set; }
    }

    [DataContract]
    public class UserInfo
    {
        [DataMember]        
        public string UserName { get; set; }

        [DataMember]        
        public string Email { get; set; }
    }
}
