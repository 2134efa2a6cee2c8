namespace Talrenia.Printing.DTO
{
    /// <summary>
    /// What a token holds, serialized as JSON and protected with data protection.
    /// </summary>
    public class TokenContents
    {
        public string? MachineName { get; set; }
        public string? ClientSecret { get; set; }
        public DateTimeOffset Created { get; set; }
    }
}
