namespace Talrenia.Printing.Server
{
    /// <summary>
    /// PrintOptions provides options for printing.
    /// </summary>
    public class PrintOptions
    {
        /// <summary>
        /// Number of copies for the print job. Default value is 1.
        /// </summary>
        public short Copies { get; set; } = 1;

        /// <summary>
        /// Indicates the paper source for the print job.
        /// </summary>
        /// <remarks>
        /// This property is used to specify the paper source for the print job.
        /// It accepts a string value representing the paper source option.
        /// </remarks>
        public string PaperSource { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrintOptions"/> class.
        /// </summary>
        public PrintOptions()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrintOptions"/> class with the specified number of copies and paper source.
        /// </summary>
        /// <param name="Copies">The number of copies for the print job.</param>
        /// <param name="PaperSource">The paper source for the print job.</param>
        public PrintOptions(short Copies, string PaperSource)
        {
            this.Copies = Copies;
            this.PaperSource = PaperSource;
        }
    }
}
