/*
 * Demonstrates the library end to end. It prints one configured app setting and builds a
 * value-like object from a name-to-value dictionary. It then aggregates sales by region over two
 * separate in-memory sources through MultiQueryable, and hashes a password held in a SecureString
 * before checking it against the right password and a wrong one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Telrovik.Utils;
using Telrovik.Utils.AnonymousTypes;
using Telrovik.Utils.Query;

namespace Example
{
    public class Sale
    {
        public string Region { get; set; }
        public int Amount { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// Wraps a plain string for the crypto calls; as the tests expect, the SetString extension
        /// fills the secure string and leaves it read-only.
        /// </summary>
        private static SecureString Secure(string value)
        {
            var secure = new SecureString();
            secure.SetString(value);
            return secure;
        }

        public static void Main()
        {
            Console.WriteLine("Title: " + GlobalConfiguration.AppSettings["Title"]);

            var person = AnonymousTypeUtils.CreateObject(new Dictionary<string, object> { { "Name", "Anna" }, { "Age", 34 } });
            Console.WriteLine("Object: " + person);

            var north = new[] { new Sale { Region = "Nord", Amount = 10 }, new Sale { Region = "Süd", Amount = 5 } }.AsQueryable();
            var south = new[] { new Sale { Region = "Nord", Amount = 7 } }.AsQueryable();
            // Groups from both sources are merged by key: Nord gets 10 + 7 = 17 with Count 2, and
            // Süd gets 5 with Count 1.
            var totals = new MultiQueryable<Sale>(north, south)
                .GroupBy(s => s.Region)
                .Select(g => new { g.Key, Sum = g.Sum(s => s.Amount), Count = g.Count() });
            // Sorting happens in memory after ToArray, so the printed order is by region whatever
            // order the merged groups come back in.
            foreach (var total in totals.ToArray().OrderBy(t => t.Key))
                Console.WriteLine($"Group: {total.Key}, Sum {total.Sum}, Count {total.Count}");

            // The hash carries a random salt, so the printed hex differs from run to run.
            var hash = CryptoUtils.GenerateHash(Secure("geheim"));
            Console.WriteLine("Hash: " + BitConverter.ToString(hash).Replace("-", string.Empty));
            Console.WriteLine("Right password verified: " + CryptoUtils.VerifyHash(Secure("geheim"), hash));
            Console.WriteLine("Wrong password verified: " + CryptoUtils.VerifyHash(Secure("falsch"), hash));
        }
    }
}
