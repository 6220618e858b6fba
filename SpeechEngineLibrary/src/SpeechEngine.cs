/*
 * Turns a tree of speech elements into recognizer grammars and sends each recognized phrase back
 * to the element it names. Each top-level element registered through AddCommand becomes one
 * grammar. Setting SpeechEnabled to true creates the recognizer on first use, or otherwise reloads
 * the grammars and restarts continuous recognition; setting it to false cancels recognition. When
 * a grammar recognizes a phrase, the indexer resolves it against the commands, and the deepest
 * matching element raises its match event. Elements must be added while speech is disabled,
 * because grammars are built only when speech is enabled.
 */
using System;
using System.Collections.Generic;
using System.Speech.Recognition;

namespace SpeechEngineLibrary
{
    public class SpeechEngine
    {
        public SpeechRecognitionEngine appRecognizer { get; private set; }

        bool speechEnabled = false;
        bool speechInitialized = false;

        const int grammarId = 10;

        List<SpeechElement> _Commands = new List<SpeechElement>();

        public bool SpeechEnabled
        {
            get { return speechEnabled; }
            // The setter acts only when the value changes, so assigning the current value does
            // nothing. The field is set before EnableSpeech runs, which its assertion requires.
            set
            {
                if (speechEnabled != value)
                {
                    speechEnabled = value;
                    if (speechEnabled)
                        EnableSpeech();
                    else
                        DisableSpeech();
                }
            }
        }
        /// <summary>
        /// Traced example: with a command "open" that has a follow-up "file", the phrase "open
        /// file" matches "open" and leaves "file". That remainder then matches the follow-up and
        /// leaves nothing, so the follow-up element is returned. Null is returned when no command
        /// matches.
        /// </summary>
        public SpeechElement this[string ID]
        {
            get
            {
                return SpeechElement.Resolve(_Commands, ID);
            }
        }
        internal void AddCommand(SpeechElement speechElement)
        {
            System.Diagnostics.Debug.Assert(!SpeechEnabled, "Can't change rules while speech is enabled");
            _Commands.Add(speechElement);
        }
        private void InitializeSpeech()
        {
            System.Diagnostics.Debug.WriteLine("Initializing SAPI objects...");

            try
            {
                // initialize speech recognition
                appRecognizer = new SpeechRecognitionEngine();
                appRecognizer.SetInputToDefaultAudioDevice();
                appRecognizer.SpeechHypothesized += new EventHandler<SpeechHypothesizedEventArgs>(appRecognizer_SpeechHypothesized);
                appRecognizer.SpeechRecognized += new EventHandler<SpeechRecognizedEventArgs>(appRecognizer_SpeechRecognized);

                // initialize command and control grammar
                RebuildGrammar();

                // start continuous recognition
                appRecognizer.RecognizeAsync(RecognizeMode.Multiple);

                speechInitialized = true;
            }
            catch (Exception e)
            {
                // The flag and the recognizer are reset, so a later enable retries with a new one.
                speechEnabled = false;
                if (appRecognizer != null) appRecognizer.Dispose();
                throw new Exception("Exception caught when initializing SAPI. This application may not run correctly.\r\n\r\n" + e.ToString(), e);
            }
        }

        void appRecognizer_SpeechRecognized(object sender, SpeechRecognizedEventArgs e)
        {
        }

        void appRecognizer_SpeechHypothesized(object sender, SpeechHypothesizedEventArgs e)
        {
        }

        private void RebuildGrammar()
        {
            // Unloading first stops a repeated enable from loading a second copy of every command
            // grammar.
            appRecognizer.UnloadAllGrammars();
            foreach (SpeechElement sc in _Commands)
            {
                GrammarBuilder CommandGrammarBuilder = new GrammarBuilder();

                sc.RebuildGrammar(CommandGrammarBuilder);
                Grammar CommandGrammar = new Grammar(CommandGrammarBuilder);
                CommandGrammar.SpeechRecognized += new EventHandler<SpeechRecognizedEventArgs>(Command_SpeechRecognized);
                appRecognizer.LoadGrammar(CommandGrammar);
            }
        }

        private void Command_SpeechRecognized(object sender, SpeechRecognizedEventArgs e)
        {
            // Resolution starts again from all top-level commands with the whole phrase, rather
            // than from the grammar that raised the event.
            SpeechElement sc = this[e.Result.Text];
            if (sc != null)
                sc.FireMatch();
        }

        bool EnableSpeech()
        {
            System.Diagnostics.Debug.Assert(speechEnabled, "speechEnabled must be true in EnableSpeech");
            // initialize speech if needed
            if (!speechInitialized)
                InitializeSpeech();
            else
            {
                RebuildGrammar();
                // Disabling cancelled recognition, so it starts again here.
                appRecognizer.RecognizeAsync(RecognizeMode.Multiple);
            }
            return true;
        }
        bool DisableSpeech()
        {
            System.Diagnostics.Debug.Assert(speechInitialized, "speech must be initialized in DisableSpeech");
            // stop speech recognition
            if (speechInitialized)
            {
                appRecognizer.RecognizeAsyncCancel();
            }
            return true;
        }
    }
}
