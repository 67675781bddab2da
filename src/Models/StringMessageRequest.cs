/*
 * Carries a plain string Content beside the HTTP outcome fields inherited from
 * BaseApiResponseModel, whose defaults the empty constructor keeps.
 */
using System.Net.Http;

namespace EvleVia.Models
{
    public class StringMessageRequest : BaseApiResponseModel
    {
        public string Content { get; set; }
        public StringMessageRequest()
        {
        }
    }
}
