/*
 * Checks that every resource key the app's sources read is defined in each of the five language
 * dictionaries, except keys App.xaml already defines.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace RALNERIA.Tests
{
    public class LanguageDictionaryTests
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Gathers every x:Key value in a XAML file, skipping elements without one.
        /// </summary>
        static string[] Keys(string xamlPath)
        {
            return XDocument.Load(xamlPath).Descendants().Select(e => (string)e.Attribute(X + "Key")).Where(k => k != null).ToArray();
        }

        [Fact]
        public void EveryLanguageHoldsEveryKeyTheSourcesRead()
        {
            string root = Path.GetDirectoryName(typeof(LanguageDictionaryTests).Assembly.Location);
            // Walks up from the test assembly's folder until the solution file appears.
            while (!File.Exists(Path.Combine(root, "RALNERIA.slnx")))
                root = Path.GetDirectoryName(root);
            string app = Path.Combine(root, "src", "RALNERIA");

            // Each alternative has its own group, and only one group matches per hit, so the other
            // two are empty strings and joining all three yields the key.
            Regex reads = new Regex(@"FindResource\(""([^""]+)""\)|\{(?:Dynamic|Static)Resource ([\w-]+)\}|translations\[""([^""]+)""\]");
            string[] used = Directory.GetFiles(Path.Combine(root, "src"), "*.*", SearchOption.AllDirectories)
                .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains("/obj/") && !f.Contains("/bin/"))
                .SelectMany(f => reads.Matches(File.ReadAllText(f)).Select(m => m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value))
                .Except(Keys(Path.Combine(app, "App.xaml")))
                .Distinct().ToArray();
            // Proves the scan found real keys, so an empty scan cannot pass the loop below
            // trivially.
            Assert.Contains("HR", used);

            foreach (string language in new[] { "italiano", "inglese", "francese", "tedesco", "spagnolo" })
                Assert.Empty(used.Except(Keys(Path.Combine(app, "Resources", language + ".xaml"))));
        }
    }
}
