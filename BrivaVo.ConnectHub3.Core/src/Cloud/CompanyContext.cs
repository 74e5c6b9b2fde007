/*
 * Who is signed in: whether a sign-in is active and the company and e-mail it belongs to. Built
 * by the sign-in service from the token's claims; a signed-out context has IsSignin false and
 * empty texts.
 */
namespace BrivaVo.ConnectHub3.Core.Cloud
{
    public class CompanyContext
    {
        public bool IsSignin { get; set; }
        public string CompanyIdentifier { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string EmailAddress { get; set; } = string.Empty;
    }
}
