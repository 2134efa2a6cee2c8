namespace Talrenia.Printing.DTO
{
    /// <summary>
    /// What a print client sends to GetToken to sign in.
    /// </summary>
    public class GetTokenData
    {
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string? MachineName { get; set; }
        public string? TwoFactorCode { get; set; }
    }
}
