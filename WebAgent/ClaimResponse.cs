/*
 * Plain data holder for a claim reply: type, message and code.
 */
namespace WebAgent
{
    internal class ClaimResponse
    {
        public string Type { get; set; }

        public string Msg { get; set; }

        public int Code { get; set; }
    }
}
