/*
 * Holds a certificate request as base64 text, encoding the bytes when given an array; subject
 * returns the empty string both constructors set.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace selrolio.selrolio
{
    internal class Csr
    {
        private string _b64Csr;
        private string _subject;

        public Csr(string b64Csr)
        {
            _b64Csr = b64Csr;
            _subject = "";
        }

        public Csr(byte[] binCsr)
        {
            _b64Csr = Convert.ToBase64String(binCsr);
            _subject = "";
        }

        public string subject()
        {
            return _subject;
        }

        public string toBase64()
        {
            return _b64Csr;
        }
    }
}
