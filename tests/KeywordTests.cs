/*
 * These tests run Keyword.Script against a small local web page and check the say and command
 * texts it raises through its static events, in the order they are raised. The page is served
 * once, by a background thread, for the whole class. Each test builds a script and passes it to
 * Run, which subscribes collectors, executes the script and unsubscribes again. The page holds two
 * temperature lines, 5 before the today div and 21 inside it, so the numbers a test expects show
 * which part of the page the script searched.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PelvoTia.Tests
{
    /// <summary>
    /// Keyword.Script raises its static OnSay and OnCommand events, so every test that listens to
    /// them stays in this class, whose tests xunit never runs at once.
    /// </summary>
    public class KeywordTests
    {
        private const string Page = "Temperature: 5 degrees\r\n<div id=\"today\">\r\nTemperature: 21 degrees, sunny</div>";
        /// <summary>
        /// A static initializer runs once for the class, so every test shares one server and one
        /// URL.
        /// </summary>
        private static readonly string Url = Serve(Page);

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port, and stopping the probe releases it
        /// so HttpListener can take it, or so nothing answers there in the unreachable-page test.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string Serve(string page)
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The thread answers every request with the same page, whatever the path, and
            // IsBackground lets the test process exit while the thread is still blocked in
            // GetContext.
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes(page);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    // Closing the response ends the body, so the client reads the page without
                    // waiting for more.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        /// <summary>
        /// Prefixing each text with "say: " or "command: " in one list lets a test check both the
        /// texts and how they interleave.
        /// </summary>
        private static List<string> Run(Keyword.Script script)
        {
            var heard = new List<string>();
            Keyword.Script.ScriptDelegate say = (text, sender) => heard.Add("say: " + text);
            Keyword.Script.ScriptDelegate command = (text, sender) => heard.Add("command: " + text);
            Keyword.Script.OnSay += say;
            Keyword.Script.OnCommand += command;
            try
            {
                script.Execute();
            }
            finally
            {
                Keyword.Script.OnSay -= say;
                Keyword.Script.OnCommand -= command;
            }
            return heard;
        }

        [Fact]
        public void ScriptSaysFirstThenFillsGroupsFromTheSoughtPart()
        {
            var script = new Keyword.Script
            {
                Url = Url, InitialSay = "Looking", Seek = "id=\"today\"",
                sRegEx = @"Temperature: (\d+) degrees, (\w+)", Say = "It is {1} and {2}", Command = "show {1}"
            };

            // {1} and {2} take the regex groups, so 21 and sunny come from the line inside the
            // div, and InitialSay is heard before them.
            Assert.Equal(new[] { "say: Looking", "say: It is 21 and sunny", "command: show 21" }, Run(script));
        }

        [Fact]
        public void AlternateSeekServesWhenSeekIsMissing()
        {
            var script = new Keyword.Script
            {
                Url = Url, Seek = "id=\"tomorrow\"", AlternateSeek = "id=\"today\"",
                sRegEx = @"Temperature: (\d+)", Say = "{1}"
            };

            // The tomorrow id is absent, so AlternateSeek places the search, and the answer 21
            // rather than 5 shows the search started at the today div.
            Assert.Equal(new[] { "say: 21" }, Run(script));
        }

        [Fact]
        public void FirstMatchingQuerySpeaksAndEndsTheScript()
        {
            var script = new Keyword.Script { Url = Url, Say = "never", Command = "never" };
            script.Queries.Add(new Keyword.Script.RegularExpression { Seek = "id=\"tomorrow\"", sRegEx = "Temperature", Say = "no seek" });
            script.Queries.Add(new Keyword.Script.RegularExpression { sRegEx = "Rain", Say = "no match" });
            // Queries see the page with line breaks as spaces, so "." spans them.
            script.Queries.Add(new Keyword.Script.RegularExpression { Seek = "<div", sRegEx = @"today"">..Temperature: (\d+)", Say = "Query {1}" });
            script.Queries.Add(new Keyword.Script.RegularExpression { sRegEx = "Temperature", Say = "second match" });

            // The first query's seek fails and the second finds no match, so the third speaks; the
            // fourth would also match but is never tried, and the script's own Say and Command are
            // not raised.
            Assert.Equal(new[] { "say: Query 21" }, Run(script));
        }

        [Fact]
        public void FailSayWhenTheRegexFindsNothing()
        {
            var script = new Keyword.Script { Url = Url, sRegEx = "Rain", Say = "never", FailSay = "No rain", Command = "never" };

            // When a FailSay is set, it replaces both Say and Command.
            Assert.Equal(new[] { "say: No rain" }, Run(script));

            // Without a FailSay, Say and Command go on with their groups empty.
            script = new Keyword.Script { Url = Url, sRegEx = @"Rain: (\d+)", Say = "Rain {1}", Command = "show {1}" };
            Assert.Equal(new[] { "say: Rain ", "command: show " }, Run(script));
            script.Seek = "id=\"tomorrow\"";
            // A Seek that isn't on the page gives the same empty groups as a regex that finds
            // nothing.
            Assert.Equal(new[] { "say: Rain ", "command: show " }, Run(script));
        }

        [Fact]
        public void UnreachablePageEndsAfterInitialSay()
        {
            var script = new Keyword.Script
            {
                Url = "http://127.0.0.1:" + FreePort() + "/", InitialSay = "Looking", Say = "never", Command = "never"
            };

            // No server listens on the freshly freed port, so only InitialSay is heard.
            Assert.Equal(new[] { "say: Looking" }, Run(script));
        }
    }
}
