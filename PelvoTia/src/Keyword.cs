using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace PelvoTia
{
    /// <summary>
    /// A keyword is a complex speech recognition item, with one or more pronounciations, and desired program responses 
    /// </summary>
	public class Keyword
	{
		#region Xml Elements

        /// <summary>
        /// Name of the keyword, for display only in lists of Keywords in the GUI
        /// </summary>
		public string Name { get; set; }

        /// <summary>
        /// The list of Script actions to take for this keyword.
        /// </summary>
        public ICollection<Script> Scripts { get { return _Scripts; } }
        private List<Script> _Scripts = new List<Script>();

        /// <summary>
        /// The list of strings the speech engine will recognize for this keyword
        /// </summary>
		public IList<string> Pronounciations { get { return _Pronounciations; } }
        private List<string> _Pronounciations = new List<string>();

		#endregion

        #region Subclasses

        /// <summary>
        /// A single <Script></Script> block
        /// </summary>
        
        public class Script
        {
			#region Subclasses

            /// <summary>
            /// A regular expression, within a list of RegEx terms, and the associated verbear term
            /// </summary>            
            public class RegularExpression
            {
                #region Xml Elements

                /// <summary>
                /// Optional : select only a subset of the web page to save processing time from multiple RegEx queries searching for different terms
                /// </summary>
                public string Seek { get; set; }

                /// <summary>
                /// The regular expression to execute, whose MatchCollection response is sent to the Verbear Say property as a string array.
                /// </summary>
                public string sRegEx { get; set; }

                /// <summary>
                /// The string of text to speak, which can optionally contains {1} ... {n} to substitute the matched groups from the RegEx.
                /// </summary>
                public string Say { get; set; }

                #endregion

                /// <summary>
                /// Execute the regualar expression and return success/failure
                /// If match succeeds, mathing substrings are placed into the result in the Say string
                /// </summary>
                public bool Match(string source, out string say)
                {
                    string[] GroupResult = new string[0];

                    // initialization
                    say = null;

                    // if there is a pre-seek specified, use it
                    if (!string.IsNullOrEmpty(this.Seek))
                    {
                        // IndexOf here is culture-sensitive, and the matched text keeps the seek
                        // phrase itself at its start.
                        var seeked = source.IndexOf(this.Seek);

                        // if seek point found, search only after the seek point
                        if (seeked >= 0)
                        {
                            source = source.Substring(seeked);
                        }
                        else
                        {
                            // return failed if seek point not found
                            return false;
                        }
                    }

                    if (!string.IsNullOrEmpty(sRegEx))
                    {
                        Regex rx = new Regex(sRegEx, RegexOptions.Compiled);
                        // Line breaks become spaces so that "." in the pattern can span lines of
                        // the page.
                        Match MatchResult = rx.Match(source.Replace('\n', ' ').Replace('\r', ' '));
                        if (MatchResult.Success)
                        {
                            List<string> groups = new List<string>();
                            // Group 0 is the whole match, so the matched groups start at {1}; a
                            // repeated group adds one entry per capture, which shifts the later
                            // indexes.
                            foreach (Group group in MatchResult.Groups)
                            {
                                foreach (Capture capture in group.Captures)
                                {
                                    groups.Add(capture.Value);
                                }
                            }
                            GroupResult = groups.ToArray();
                        }
                        else
                        {
							return false;
                        }
                    }

                    // With no sRegEx, GroupResult is empty and any {n} in Say throws
                    // FormatException.
                    say = string.Format(this.Say, GroupResult);
                    return true;
                }
            }

			#endregion
			
			#region XML elements
	
            /// <summary>
            /// Name of the Keyword, for display only in GUI
            /// </summary>
			public string Name { get; set; }

            /// <summary>
            /// URL to call to execute the regex query to fetch the source data
            /// </summary>
			public string Url { get; set; }
			
            /// <summary>
            /// Optional : select a subarea of the source data to save processing time for the regex query
            /// </summary>
			public string Seek { get; set; }
			
            /// <summary>
            /// Optional : alternate subarea of the data, if Seek phrase is not found
            /// </summary>
			public string AlternateSeek { get; set; }
			
            /// <summary>
            /// Optional : simple case regular expression query for the URL result
            /// </summary>
			public string sRegEx { get; set; }			
			public string Say { get; set; }
			public string InitialSay { get; set; }
			public string FailSay { get; set; }		
			public string Command { get; set; }

            /// <summary>
            /// Optional : A list of individual Regular Experession queries and associated verbal responses for fancy parsing
            /// </summary>
            public IList<RegularExpression> Queries { get { return _Queries; } }
            private List<RegularExpression> _Queries = new List<RegularExpression>();

            /// <summary>
            /// Set of strings recognizable by the speech engine that will cause this script action to execute
            /// </summary>
			public IList<string> Pronounciations { get { return _Pronounciations; } }
            private List<string> _Pronounciations = new List<string>();

			#endregion
            
            #region Execution support

            /// <summary>
            /// Execute a script command
            /// </summary>
            public void Execute()
			{
				// Do the initial "say" statement, if any, before looking up anything.
				if (!string.IsNullOrEmpty(this.InitialSay))
				{
					this.DoSay(this.InitialSay);
				}

				// Initialize some values

				string[] GroupResult = new string[0];
				string source = null;

				// do all of this only if we are using a web query, otherwise go execute any command or say

				if (!string.IsNullOrEmpty(this.Url))
				{
					// create the web request
					var WebRequest = System.Net.WebRequest.Create(this.Url);
					// A timeout of 10000 ms covers the wait for the response. Only WebException is
					// caught, so a malformed Url throws from Create, above the try block.
					WebRequest.Proxy = System.Net.WebRequest.DefaultWebProxy;
					WebRequest.Timeout = 10000;
					try
					{
						using (var WebStream = WebRequest.GetResponse().GetResponseStream())
						{
							var r = new StreamReader(WebStream);
							// The page is read as text with the reader's default encoding, UTF-8
							// unless a byte order mark says otherwise.
							source = r.ReadToEnd();
						}
					}
					catch (WebException)
					{
						// just return, timed out or otherwise didn't connect
						return;
					}
				}

                // Check each RegEx to see if it matches in the data

                string Say;
                // Queries run before Seek and sRegEx and see the whole page; the first match
                // speaks and ends the script, so Command never runs on that path.
                if (!string.IsNullOrEmpty(source) && this.Queries.Count > 0)
                {
                    foreach (RegularExpression Query in this.Queries)
                    {
                        if (Query.Match(source, out Say))
                        {
                            this.DoSay(Say);
                            return;
                        }
                    }
                }

                // if there is a pre-seek specified, use it
                if (!string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(this.Seek))
                {
                    int seeked = source.IndexOf(this.Seek);
                    // AlternateSeek is tried only when the primary Seek phrase is missing.
                    if (seeked < 0 && !string.IsNullOrEmpty(this.AlternateSeek))
                    {
                        seeked = source.IndexOf(this.AlternateSeek);
                    }

                    // if seek point found, search only after the seek point
                    if (seeked >= 0)
                    {
                        source = source.Substring(seeked);
                    }
                    else
                    {
                        // if seek point not found, search nothing
                        source = "";
                    }
                }

                // Optional RegEx matching

				if (!string.IsNullOrEmpty(this.sRegEx))
				{
					// run them against the source and build up the verbal statement

					if (!string.IsNullOrEmpty(source))
					{
						// This pattern runs on the raw text with line breaks kept, unlike the
						// per-query patterns.
						Regex rx = new Regex(this.sRegEx, RegexOptions.Compiled);
						Match MatchResult = rx.Match(source);
						if (MatchResult.Success)
						{
							// build up result strings for formatting Say

							List<string> groups = new List<string>();
							foreach (Group group in MatchResult.Groups)
							{
								foreach (Capture capture in group.Captures)
								{
									groups.Add(capture.Value);
								}
							}
							
							GroupResult = groups.ToArray();
						}
						else
						{
							// Without a FailSay, a failed match still falls through and speaks Say
							// and sends Command, with each group empty.
							GroupResult = new string[rx.GetGroupNumbers().Length];
							if (!string.IsNullOrEmpty(this.FailSay))
							{
								this.DoSay(string.Format(this.FailSay, GroupResult));
								return;
							}
						}
					}
					else
					{
						GroupResult = new string[new Regex(this.sRegEx).GetGroupNumbers().Length];
						if (!string.IsNullOrEmpty(this.FailSay))
						{
							this.DoSay(string.Format(this.FailSay, GroupResult));
							return;
						}
					}
				}
				
                // format and say the text, even if there is no regexp, just output the original Say
				if (!string.IsNullOrEmpty(this.Say))
				{
					// Say and Command share the same groups, so {1} means the same capture in
					// both.
					this.DoSay(string.Format(this.Say, GroupResult));
				}

                // Return the command string, if any.  Let the receiver of the event decide what to do with it.

                if (!string.IsNullOrEmpty(this.Command))
                {
                    this.DoCommand(string.Format(this.Command, GroupResult));
                }
            }
			
			// delegates for returning response events to the main application
			
			public delegate void ScriptDelegate(string say, Script sender);
			
			/// <summary>
			/// The handlers are static, so every Script instance raises events to the same
			/// subscribers and each call passes itself as sender.
			/// </summary>
			private static ScriptDelegate OnSayEvent;
			
			public static event ScriptDelegate OnSay 
			{ 
				add
				{
                	lock (typeof(Script))
					{
						OnSayEvent += value;
					}
				}
				remove
				{
                    lock (typeof(Script))
					{
						OnSayEvent -= value;
					}
				}
			}
			
			private static ScriptDelegate OnCommandEvent;
			
			public static event ScriptDelegate OnCommand 
			{ 
				add
				{
                	lock (typeof(Script))
					{
						OnCommandEvent += value;
					}
				}
				remove
				{
                    lock (typeof(Script))
					{
						OnCommandEvent -= value;
					}
				}
			}
			
			// helpers for sending notifications to the main class
			
			private void DoSay(string say)
			{
				if (OnSayEvent != null)
				{
					OnSayEvent(say, this);
				}
			}
			
			private void DoCommand(string command)
			{
				if (OnCommandEvent != null)
				{
					OnCommandEvent(command, this);
				}
			}
			
			#endregion
			
        }

        #endregion
    }
}
