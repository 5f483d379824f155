/*
 * Exception thrown when a barcode fails the coders' checks, and the type CreateGS1Standard
 * rethrows URI failures as.
 */
namespace TorsaLin
{
    using System;

    public class InvalidBarcodeException : Exception
    {
        public InvalidBarcodeException()
        {
        }

        public InvalidBarcodeException(string message) : base(message)
        {
        }

        public InvalidBarcodeException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
