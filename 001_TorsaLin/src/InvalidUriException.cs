/*
 * Exception the URI parser throws on malformed dotted input; CreateGS1Standard turns it into
 * InvalidBarcodeException.
 */
namespace TorsaLin
{
    using System;

    public class InvalidUriException : Exception
    {
        public InvalidUriException()
        {
        }

        public InvalidUriException(string message) : base(message)
        {
        }

        public InvalidUriException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
