using System;
using System.Collections.Generic;
using System.Speech.Recognition;

namespace SpeechEngineLibrary
{
    /// <summary>
    /// A node in a command tree: any of its pronunciations, optionally followed by exactly one
    /// follow-up subtree.
    /// </summary>
    public class SpeechElement
    {
        public delegate void SpeechMatch(SpeechElement match);
        public SpeechElement Parent { get; private set; }
        private SpeechMatch _event;
        public string Name { get; set; }
        public object TagObject { get; set; }
        public ICollection<string> Pronounciations { get { return _Pronounciations; } }
        public SpeechEngine Engine { get; private set; }
        public IEnumerable<SpeechElement> FollowUps { get { return _FollowUps; } }

        List<string> _Pronounciations = new List<string>();
        List<SpeechElement> _FollowUps = new List<SpeechElement>();
        /// <summary>
        /// Creating a child registers it with its parent; the parent must already exist and share
        /// its engine.
        /// </summary>
        public SpeechElement(SpeechElement parent, string text)
        {
            System.Diagnostics.Debug.Assert(parent != null);
            Parent = parent;
            Engine = parent.Engine;
            Name = text;
            AddPronounciation(text);
            parent.AddFollowUp(this);
        }
        /// <summary>
        /// Creating a root registers it as a top-level command of the engine.
        /// </summary>
        public SpeechElement(SpeechEngine engine, string text)
        {
            System.Diagnostics.Debug.Assert(engine != null);
            Engine = engine;
            Name = text;
            AddPronounciation(text);
            Engine.AddCommand(this);
        }

        public void AddFollowUp(SpeechElement followUp)
        {
            System.Diagnostics.Debug.Assert(!Engine.SpeechEnabled, "Can't change rules while speech is enabled");
            _FollowUps.Add(followUp);
        }

        public void AddPronounciation(string pronounciation)
        {
            System.Diagnostics.Debug.Assert(!Engine.SpeechEnabled, "Can't change rules while speech is enabled");
            _Pronounciations.Add(pronounciation);
        }

        internal void RebuildGrammar(GrammarBuilder CommandGrammarBuilder)
        {
            // Pronunciations are alternatives; the follow-ups appended after them form a second,
            // optional slot.
            CommandGrammarBuilder.Append(new Choices(_Pronounciations.ToArray()));

            // build up grammar for any options available under this one
            if (_FollowUps.Count != 0)
            {
                // build the grammar for the options
                Choices options = new Choices();
                foreach (SpeechElement opt in _FollowUps)
                {
                    GrammarBuilder optionsBuilder = new GrammarBuilder();
                    opt.RebuildGrammar(optionsBuilder);
                    options.Add(optionsBuilder);
                }
                // append the set of options to the grammar builder
                CommandGrammarBuilder.Append(options, 0, 1);
            }
        }
        /// <summary>
        /// On a whole-phrase match ID becomes null; on a prefix match it keeps the words after the
        /// following space, e.g. "play" against "play next song" leaves "next song". The space
        /// check stops "play" from matching "player".
        /// </summary>
        internal bool Match(ref string ID)
        {
            foreach (string p in Pronounciations)
            {
                // is this the full value?
                if (ID == p)
                {
                    // Null tells the indexer no words remain, so this element is the result.
                    ID = null;
                    return true;
                }
                // does this start with this value?
                if (ID.StartsWith(p + " "))
                {
                    ID = ID.Substring(p.Length + 1);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns this element when no words remain, otherwise the follow-up chain matching the
        /// rest, or null.
        /// </summary>
        public SpeechElement this[string word]
        {
            get
            {
                // if no more words are necessary, this one is chosen
                if (string.IsNullOrEmpty(word))
                    return this;
                // else if some followups start with this word, see if any of those matched
                else
                    return Resolve(_FollowUps, word);
            }
        }
        /// <summary>
        /// The deepest element named by the first of these elements whose pronunciation starts the
        /// words and whose follow-ups resolve the rest, or null. Match shortens a copy, so an
        /// element that resolves nothing leaves the words whole for the next one.
        /// </summary>
        internal static SpeechElement Resolve(IEnumerable<SpeechElement> elements, string words)
        {
            foreach (SpeechElement sc in elements)
            {
                string rest = words;
                if (sc.Match(ref rest))
                {
                    SpeechElement found = sc[rest];
                    if (found != null)
                        return found;
                }
            }
            return null;
        }
        public event SpeechMatch OnMatch
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this._event += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this._event -= value;
            }
        }
        public void FireMatch()
        {
            SpeechMatch handler = _event;
            if (handler != null)
                handler(this);
        }
    }
}
