/*
 * The answer GetToken returns: whether it succeeded, a message and the token.
 */
namespace Talrenia.Printing.DTO
{
    public class TokenResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Token { get; set; }
    }
}
