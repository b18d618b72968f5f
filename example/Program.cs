/*
 * Configures the library from a JSON file, lists key stores and certificates, then signs a fixed
 * message and checks the PKCS#7 signature.
 */
using System;
using System.IO;
using System.Text;
using selrolio.selrolio;

// Usage: Example <config.json>, where config.json is {"license": "<base64 PKCS#7>"}
class Program {
    static int Main(string[] args) {
        try {
            // No argument or an unreadable file throws here; the catch prints the message and
            // returns 1.
            TCA.config(File.ReadAllText(args[0]));

            Console.WriteLine("Key stores: " + string.Join(", ", CertStore.listStore()));
            CertSet all = CertStore.listAllCerts();
            for (int i = 0; i < all.size(); i++) {
                Console.WriteLine("Certificate: " + all.get(i).subject());
            }

            Certificate signer = all.forSign("").get(0);
            byte[] p7 = signer.signP7(Encoding.UTF8.GetBytes("Hello, Security"));
            Certificate verified = new Pkcs7(p7).verify();
            // A null signer from verify counts as failure, not an exception.
            Console.WriteLine("Signed by: " + (verified == null ? "(does not verify)" : verified.subject()));
            return 0;
        } catch (Exception e) {
            Console.WriteLine(e.Message);
            return 1;
        }
    }
}
