/*
 * These tests build a SpeechElement tree under a SpeechEngine and check that the engine's indexer
 * resolves a phrase, word by word, to the deepest element it names. Added pronunciations resolve
 * like names, and the lookup gives null as soon as a word matches no child. A resolved element's
 * FireMatch raises its OnMatch with the element itself, which carries its TagObject. A further
 * test expects enabling speech to fail here with a wrapped cause.
 */
using System;
using SpeechEngineLibrary;
using Xunit;

namespace PelvoTia.Tests
{
    public class SpeechEngineTests
    {
        [Fact]
        public void PhrasesResolveToTheDeepestElementTheyName()
        {
            // The tree HALWindow.RebuildGrammar builds from commands.xml.
            var engine = new SpeechEngine();
            var play = new SpeechElement(engine, "Play");
            var playlist = new SpeechElement(play, "Sounds");
            playlist.AddPronounciation("Windows Sounds");
            // Two keywords may share a pronunciation; a phrase the first can't finish goes on to
            // the next.
            var goodbye = new SpeechElement(new SpeechElement(engine, "Computer"), "Goodbye");
            var keyword = new SpeechElement(engine, "Computer");
            keyword.AddPronounciation("HAL");
            var script = new SpeechElement(keyword, "Hello");
            script.TagObject = new Keyword.Script { Name = "Hello" };

            Assert.Same(playlist, engine["Play Sounds"]);
            Assert.Same(playlist, engine["Play Windows Sounds"]);
            // The first Computer element has no Hello child, so this phrase resolves through the
            // second.
            Assert.Same(script, engine["Computer Hello"]);
            Assert.Same(script, engine["HAL Hello"]);
            Assert.Same(goodbye, engine["Computer Goodbye"]);
            // A phrase that stops at an inner element returns that element.
            Assert.Same(play, engine["Play"]);
            // "Player" does not resolve to "Play", so words must match in full, not by prefix.
            Assert.Null(engine["Player Sounds"]);
            // "Play" exists, but with no "Music" child the whole phrase gives null rather than
            // Play.
            Assert.Null(engine["Play Music"]);
            // Goodbye sits only under Computer, so it can't be reached from the top level.
            Assert.Null(engine["Goodbye"]);

            SpeechElement matched = null;
            script.OnMatch += match => matched = match;
            engine["HAL Hello"].FireMatch();
            Assert.Same(script, matched);
            Assert.Equal("Hello", (matched.TagObject as Keyword.Script).Name);
        }

        [Fact]
        public void EnablingSpeechWhereItCannotStartThrowsTheWrappedCause()
        {
            var engine = new SpeechEngine();
            new SpeechElement(new SpeechElement(engine, "Play"), "Sounds");

            // Assert.Throws demands exactly Exception, not a subclass, with the platform error
            // kept as InnerException.
            var e = Assert.Throws<Exception>(() => engine.SpeechEnabled = true);
            Assert.StartsWith("Exception caught when initializing SAPI", e.Message);
            Assert.IsType<PlatformNotSupportedException>(e.InnerException);
        }
    }
}
