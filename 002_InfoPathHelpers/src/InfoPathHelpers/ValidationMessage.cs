// ReSharper disable CheckNamespace
namespace InfoPathHelpers
{
    /// <summary>
    /// Holds the texts a failed check uses: Caption titles the warning box, MessageDetails fills
    /// its body, and Message with MessageDetails make up the reported error.
    /// </summary>
    public class ValidationMessage
    {
        /// <summary>
        /// The empty constructor lets callers fill the properties with an object initializer, as
        /// the Validation overloads do.
        /// </summary>
        public ValidationMessage()
        {
        }

        public ValidationMessage(string caption, string message, string messageDetails)
        {
            Caption = caption;
            Message = message;
            MessageDetails = messageDetails;
        }

        public string Caption { get; set; }
        public string Message { get; set; }
        public string MessageDetails { get; set; }
    }
}
