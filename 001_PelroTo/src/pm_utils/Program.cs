/*
 * Command-line front end: the first argument picks "decrypt" or "encrypt" (any case), the second
 * names the input file, and an optional third names the output file, otherwise the result goes to
 * standard output. An unknown verb is echoed to standard error with exit code 1.
 */
using System;
using System.IO;
using PelroTo;

namespace pm_utils {

    class Program {

        static int Main(string[] args) {

            var ret = 0;
            try {

                // With no arguments, or a verb but no input path, nothing is done and 0 is
                // returned.
                if (args.Length > 0) {
                    if (args[0].Equals("decrypt", StringComparison.OrdinalIgnoreCase)) {
                        if (args.Length > 1) {
                            var d = File.ReadAllText(args[1]);
                            d = EncryptAndDecryptString.DecryptStrings(d);
                            if (args.Length > 2) {
                                File.WriteAllText(args[2], d);
                            } else {
                                Console.Write(d);
                            }
                        }
                    } else
                    if (args[0].Equals("encrypt", StringComparison.OrdinalIgnoreCase)) {
                        if (args.Length > 1) {
                            var d = File.ReadAllText(args[1]);
                            d = EncryptAndDecryptString.EncryptStrings(d);
                            if (args.Length > 2) {
                                File.WriteAllText(args[2], d);
                            } else {
                                Console.Write(d);
                            }
                        }
                    } else {
                        Console.Error.WriteLine(args[0]);
                        ret = 1;
                    }
                }
                
            } catch(Exception r) {
                Console.Error.WriteLine(r.Message);
                ret = 1;
            }

            return ret;
        }
    }
}
