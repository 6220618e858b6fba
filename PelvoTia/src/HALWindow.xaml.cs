/*
 * Loads the window's panel artwork from embedded resources, hooks up the media player and the
 * image buttons, then reads commands.xml into keyword and playlist dictionaries. Those
 * dictionaries are turned into a tree of SpeechElement nodes. A recognized script node runs its
 * Keyword.Script on the UI dispatcher, and the script's spoken replies and commands come back
 * through OnSay and OnCommand. A recognized playlist node sets CurrentPlayList, which cascades
 * through CurrentPlayListEntry to CurrentTrack and starts the MediaElement. The order in
 * Window_Loaded matters: Speech and Play must exist before RebuildGrammar, and LoadXml must fill
 * both dictionaries before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SpeechEngineLibrary;
using System.Xml;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media;
using System.Timers;
using System.Windows.Media.Animation;
using System.Reflection;
using System.Speech.Synthesis;

namespace PelvoTia
{
    public partial class HALWindow
    {

        public SpeechEngine Speech;
        /// <summary>
        /// Rolling log shown in SpeechText. DisplayText keeps it to at most four lines by dropping
        /// the oldest.
        /// </summary>
        private LinkedList<string> LastStatements = new LinkedList<string>();
        /// <summary>
        /// One synthesizer is shared by Script_OnSay and the "shutup" command, so cancelling it
        /// stops every reply queued through SpeakAsync.
        /// </summary>
        private SpeechSynthesizer ttsSynth = new SpeechSynthesizer();

        ButtonGraphics BTN_Play;
        ButtonGraphics BTN_Pause;
        /// <summary>
        /// Runs at a 10 ms interval. Window_Loaded replaces this instance with a new one before
        /// attaching Elapsed, and the play and pause buttons switch it on and off.
        /// </summary>
        private Timer ProgressTimer = new Timer(10);
        /// <summary>
        /// Parent speech element for the word "Play". RebuildGrammar creates every playlist element
        /// under it.
        /// </summary>
        SpeechElement Play;

        /// <summary>
        /// Keyed by the name text from the XML. Dictionary.Add throws ArgumentException if two
        /// keywords or two playlists share a name.
        /// </summary>
        private Dictionary<string, Keyword> Keywords; private Dictionary<string, PlayList> PlayLists;
        /// <summary>
        /// Set from NaturalDuration each time MediaOpened fires.
        /// </summary>
        private Duration MediaLength;
        /// <summary>
        /// Backing fields for the three properties below. Their setters cascade: playlist sets
        /// entry, and entry sets track.
        /// </summary>
        private Uri _CurrentTrack;
        private PlayList.PlayListEntry _CurrentPlayListEntry;
        private PlayList _CurrentPlayList;

        public HALWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Resource names are built as namespace + ".Resources." + file name.
            // GetManifestResourceStream returns null for a name that is not embedded, and
            // BitmapFrame.Create then throws.
            Assembly thisExe = Assembly.GetExecutingAssembly();
            string rootNamespace = this.GetType().Namespace;

            using (Stream imageStreamFill = thisExe.GetManifestResourceStream(rootNamespace + ".Resources.PANEL_Fill.png"))
            {
                // BitmapCacheOption.OnLoad decodes the whole image immediately, so the stream can
                // be disposed when the using block ends.
                PlayControls.Background = new ImageBrush(BitmapFrame.Create(imageStreamFill, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            }
            
            using (Stream imageStreamLeft = thisExe.GetManifestResourceStream(rootNamespace + ".Resources.PANEL_Left.png"))
            {
                PanelLeft.Source = BitmapFrame.Create(imageStreamLeft, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            
            using (Stream imageStreamRight = thisExe.GetManifestResourceStream(rootNamespace + ".Resources.PANEL_Right.png"))
            {
                PanelRight.Source = BitmapFrame.Create(imageStreamRight, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            
            using (Stream imageStreamCenter = thisExe.GetManifestResourceStream(rootNamespace + ".Resources.PANEL_Center.png"))
            {
                PanelCenter.Source = BitmapFrame.Create(imageStreamCenter, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }

            // The handlers below use frame 0 at rest, frame 4 under the mouse and frame 1 while
            // pressed.
            BTN_Play = new ButtonGraphics(rootNamespace + ".Resources.PlayButton.bmp");
            BTN_Pause = new ButtonGraphics(rootNamespace + ".Resources.BTN_Pause.png");

            // With Manual behavior, the MediaElement only plays or pauses through explicit Play()
            // and Pause() calls. These come from the buttons and the CurrentTrack setter.
            MainView.LoadedBehavior = MediaState.Manual;
            MainView.UnloadedBehavior = MediaState.Manual;
            MainView.MediaOpened += MainView_MediaOpened;
            MainView.MediaEnded += MainView_MediaEnded;
            // Volume is on a 0 to 1 scale, so playback starts at 10%.
            MainView.Volume = 0.1;

            PlayButton.Source = BTN_Play.GetImage(0);
            PlayButton.MouseEnter += PlayButton_MouseEnter;
            PlayButton.MouseLeave += PlayButton_MouseLeave;
            PlayButton.MouseDown += PlayButton_MouseDown;
            PlayButton.MouseUp += PlayButton_MouseUp;

            PauseButton.MouseEnter += PauseButton_MouseEnter;
            PauseButton.MouseLeave += PauseButton_MouseLeave;
            PauseButton.MouseDown += PauseButton_MouseDown;
            PauseButton.MouseUp += PauseButton_MouseUp;

            ProgressTimer = new Timer(10);
            ProgressTimer.Elapsed += ProgressTimer_Elapsed;

            Speech = new SpeechEngine();
            Play = new SpeechElement(Speech, "Play");
            
            // The grammar is built from the dictionaries LoadXml fills, so these two calls cannot
            // be swapped.
            LoadXml();
            RebuildGrammar();

            // The handlers are attached to the Script type rather than to an instance, so they
            // receive OnSay and OnCommand from every loaded script.
            Keyword.Script.OnSay += Script_OnSay;
            Keyword.Script.OnCommand += Script_OnCommand;

            // Recognition is switched on only after the grammar tree exists.
            Speech.SpeechEnabled = true;
            Speech.appRecognizer.SpeechHypothesized += appRecognizer_SpeechHypothesized;
            Speech.appRecognizer.SpeechDetected += appRecognizer_SpeechDetected;
        }

        /// <summary>
        /// Every command is logged, but only "shutup" has an effect: it cancels the current and all
        /// queued asynchronous speech. Any other command text is just displayed.
        /// </summary>
        void Script_OnCommand(string say, Keyword.Script sender)
        {
            DisplayText("Executing: " + say);
            switch (say)
            {
                case "shutup":
                    ttsSynth.SpeakAsyncCancelAll();
                    break;
            }
        }

        /// <summary>
        /// Example: after a fifth call the first line is removed, so SpeechText shows lines two to
        /// five joined by CRLF.
        /// </summary>
        private void DisplayText(string text)
        {
            LastStatements.AddLast(text);

            if (LastStatements.Count > 4) LastStatements.RemoveFirst();

            SpeechText.Text = string.Join("\r\n", LastStatements.ToArray());
        }

        /// <summary>
        /// The reply is logged before it is spoken. SpeakAsync queues the speech without blocking
        /// the UI thread.
        /// </summary>
        void Script_OnSay(string say, Keyword.Script sender)
        {
            DisplayText("HAL: " + say);
            ttsSynth.SpeakAsync(say);
        }

        /// <summary>
        /// Advances to the entry GetNextEntry returns. Assigning it loads and plays that track
        /// through CurrentTrack, unless it is the same entry, in which case the setter does
        /// nothing.
        /// </summary>
        private void MainView_MediaEnded(object sender, RoutedEventArgs e)
        {
            CurrentPlayListEntry = CurrentPlayList.GetNextEntry(CurrentPlayListEntry);
        }

        void appRecognizer_SpeechDetected(object sender, System.Speech.Recognition.SpeechDetectedEventArgs e)
        {

        }

        /// <summary>
        /// Shows each interim guess in the title bar, so the title changes while a phrase is still
        /// being recognized.
        /// </summary>
        void appRecognizer_SpeechHypothesized(object sender, System.Speech.Recognition.SpeechHypothesizedEventArgs e)
        {
            Title = e.Result.Text;
        }

        /// <summary>
        /// A null XmlResolver stops the document from fetching external DTDs or entities. The
        /// relative file name is resolved against the process's current directory. Both the
        /// "playlists" and "keywords" elements must exist under the root, because each loader reads
        /// straight from the element it is given.
        /// </summary>
        private void LoadXml()
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load("commands.xml");

            //LOAD PLAYLISTS:
            LoadPlayLists(doc.DocumentElement["playlists"]);

            // LOAD KEYWORDS:
            LoadKeywords(doc.DocumentElement["keywords"]);
        }

        /// <summary>
        /// Each keyword needs a name and a scripts element, and each script needs a name. The
        /// action children are all optional: a missing one leaves that Script property at its
        /// default. Pronunciations are read at two levels, per script and per keyword. The element
        /// spellings ("pronounciations", "pronounciation") must match the XML exactly.
        /// </summary>
        private void LoadKeywords(XmlElement xmlElement)
        {
            Keywords = new Dictionary<string, Keyword>();
            foreach (XmlElement relement in xmlElement.GetElementsByTagName("keyword"))
            {
                Keyword key = new Keyword();
                // SelectSingleNode returns null when "name" is missing, so reading InnerText
                // throws for a keyword without a name.
                key.Name = relement.SelectSingleNode("name").InnerText;
                foreach (XmlElement el in relement["scripts"].GetElementsByTagName("script"))
                {
                    Keyword.Script script = new Keyword.Script();
                    script.Name = el["name"].InnerText;
                    if (el.SelectSingleNode("action/url") != null)
                    {
                        script.Url = el.SelectSingleNode("action/url").InnerText;
                    }
                    if (el.SelectSingleNode("action/say") != null)
                    {
                        script.Say = el.SelectSingleNode("action/say").InnerText;
                    }
                    if (el.SelectSingleNode("action/initialsay") != null)
                    {
                        script.InitialSay = el.SelectSingleNode("action/initialsay").InnerText;
                    }
                    if (el.SelectSingleNode("action/failsay") != null)
                    {
                        script.FailSay = el.SelectSingleNode("action/failsay").InnerText;
                    }
                    if (el.SelectSingleNode("action/seek") != null)
                    {
                        script.Seek = el.SelectSingleNode("action/seek").InnerText;
                    }
                    if (el.SelectSingleNode("action/alternateseek") != null)
                    {
                        script.AlternateSeek = el.SelectSingleNode("action/alternateseek").InnerText;
                    }
                    if (el.SelectSingleNode("action/regex") != null)
                    {
                        script.sRegEx = el.SelectSingleNode("action/regex").InnerText;
                    }
                    if (el.SelectSingleNode("action/command") != null)
                    {
                        script.Command = el.SelectSingleNode("action/command").InnerText;
                    }
                    // Each query becomes a RegularExpression entry whose say, seek and regex parts
                    // are each optional. Queries are appended in document order.
                    if (el.SelectSingleNode("action/queries") != null)
                    {
                        foreach (XmlElement query in el["action"]["queries"].GetElementsByTagName("query"))
                        {
                            Keyword.Script.RegularExpression rgx = new Keyword.Script.RegularExpression();
                            if (query.SelectSingleNode("say") != null) rgx.Say = query.SelectSingleNode("say").InnerText;
                            if (query.SelectSingleNode("seek") != null) rgx.Seek = query.SelectSingleNode("seek").InnerText;
                            if (query.SelectSingleNode("regex") != null) rgx.sRegEx = query.SelectSingleNode("regex").InnerText;
                            script.Queries.Add(rgx);
                        }
                    }

                    if (el.SelectSingleNode("pronounciations") != null)
                    {
                        foreach (XmlElement pronounciation in el["pronounciations"].GetElementsByTagName("pronounciation"))
                        {
                            script.Pronounciations.Add(pronounciation.InnerText);
                        }
                    }

                    key.Scripts.Add(script);
                    
                }

                if (relement.SelectSingleNode("pronounciations") != null)
                {
                    foreach (XmlElement pronounciation in relement["pronounciations"].GetElementsByTagName("pronounciation"))
                    {
                        key.Pronounciations.Add(pronounciation.InnerText);
                    }
                }

                // A repeated keyword name throws here and stops loading of all later keywords.
                Keywords.Add(key.Name, key);
            }
        }

        /// <summary>
        /// Each track must have index, name and source elements. An indexer on a missing child
        /// returns null, and reading InnerText on it throws. Playlist pronunciations are optional.
        /// </summary>
        private void LoadPlayLists(XmlElement xmlElement)
        {
            PlayLists = new Dictionary<string, PlayList>();
            foreach (XmlElement relement in xmlElement.GetElementsByTagName("playlist"))
            {
                PlayList ply = new PlayList();
                ply.Name = relement.SelectSingleNode("name").InnerText;
                foreach (XmlElement el in relement["tracks"].GetElementsByTagName("track"))
                {
                    var plistElement = new PlayList.PlayListEntry();
                    plistElement.Index = el["index"].InnerText;
                    plistElement.Name = el["name"].InnerText;
                    plistElement.Source = el["source"].InnerText;
                    // Each entry is stored as both the key and the value of Tracks.
                    ply.Tracks.Add(plistElement, plistElement);
                }

                if (relement.SelectSingleNode("pronounciations") != null)
                {
                    foreach (XmlElement pronounciation in relement["pronounciations"].GetElementsByTagName("pronounciation"))
                    {
                        ply.Pronounciations.Add(pronounciation.InnerText);
                    }
                }



                // A repeated playlist name throws here, just as a repeated keyword name does in
                // LoadKeywords.
                PlayLists.Add(ply.Name, ply);
            }
        }

        /// <summary>
        /// Builds a keyword node under the root engine for each keyword, with a child node for each
        /// of its scripts, and a node under Play for each playlist. Alternate pronunciations are
        /// attached to each node. TagObject carries the loaded Script or PlayList so the match
        /// handler can act on it.
        /// </summary>
        private void RebuildGrammar()
        {
            foreach (var key in Keywords.Values)
            {
                SpeechElement sKeyword = new SpeechElement(Speech, key.Name);
                foreach (var pKeyword in key.Pronounciations)
                {
                    sKeyword.AddPronounciation(pKeyword);
                }
                foreach (Keyword.Script script in key.Scripts)
                {
                    SpeechElement sScript = new SpeechElement(sKeyword, script.Name);
                    foreach (var pScript in script.Pronounciations)
                    {
                        sScript.AddPronounciation(pScript);
                    }
                    sScript.TagObject = script;
                    // The match handler queues work with BeginInvoke. The script's Execute, and
                    // the OnSay or OnCommand handlers it raises, therefore run on the window's UI
                    // thread, where touching controls is allowed. MethodInvoker is only used as a
                    // parameterless delegate type.
                    sScript.OnMatch += match => Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => (match.TagObject as Keyword.Script).Execute()));
                }
            }

            foreach (PlayList pl in PlayLists.Values)
            {
                SpeechElement sl = new SpeechElement(Play, pl.Name);

                foreach (var pPlayList in pl.Pronounciations)
                {
                    sl.AddPronounciation(pPlayList);
                }
                sl.TagObject = pl;
                // Assigning the matched playlist runs the CurrentPlayList setter, which picks an
                // entry and starts playback.
                sl.OnMatch += match => Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => CurrentPlayList = match.TagObject as PlayList));
            }
        }
        private void ProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// NaturalDuration is only known once the media has opened, so it is read here instead of
        /// when Source is set.
        /// </summary>
        private void MainView_MediaOpened(object sender, RoutedEventArgs e)
        {
            MediaLength = MainView.NaturalDuration;
        }

        /// <summary>
        /// Uri overloads != to compare by value. Setting the same address again therefore neither
        /// reloads nor restarts the track. Any other value, null included, is assigned to Source
        /// and followed by Play().
        /// </summary>
        private Uri CurrentTrack
        {
            get { return this._CurrentTrack; }
            set
            {
                if (this._CurrentTrack != value)
                {
                    this._CurrentTrack = value;
                    MainView.Source = value;
                    MainView.Play();
                }
            }
        }

        /// <summary>
        /// A relative Source is combined with the current directory. Example: "music/a.mp3" with a
        /// current directory of "C:\app" becomes "C:\app\music/a.mp3", and it is played only if
        /// that file exists; otherwise CurrentTrack stays as it was. A rooted Source is turned into
        /// a Uri directly, without an existence check. A null entry clears CurrentTrack.
        /// </summary>
        private PlayList.PlayListEntry CurrentPlayListEntry
        {
            get { return _CurrentPlayListEntry; }
            set
            {
                if (_CurrentPlayListEntry != value)
                {
                    _CurrentPlayListEntry = value;
                    if (_CurrentPlayListEntry != null)
                    {
                        if (!Path.IsPathRooted(_CurrentPlayListEntry.Source))
                        {
                            var sFile = Path.Combine(Directory.GetCurrentDirectory(), _CurrentPlayListEntry.Source);
                            if (File.Exists(sFile))
                            {
                                CurrentTrack = new Uri(sFile);
                            }
                        }
                        else
                        {
                            CurrentTrack = new Uri(_CurrentPlayListEntry.Source);
                        }

                    }
                    else
                    {
                        CurrentTrack = null;
                    }
                }
            }
        }

        /// <summary>
        /// Switching playlists keeps the same song when the new list has a track of the same name.
        /// Example: while "Intro" plays from list A, choosing list B that also has "Intro" selects
        /// B's "Intro" entry. Otherwise the first key of Tracks is used, and First() throws if that
        /// list has no tracks.
        /// </summary>
        private PlayList CurrentPlayList
        {
            get { return _CurrentPlayList; }
            set
            {
                if (_CurrentPlayList != value)
                {
                    _CurrentPlayList = value;
                    if (value != null && _CurrentPlayListEntry != null && _CurrentPlayList.NamedTracks.Keys.Contains(_CurrentPlayListEntry.Name))
                    {
                        CurrentPlayListEntry = _CurrentPlayList[_CurrentPlayListEntry.Name];
                    }
                    else
                    {
                        CurrentPlayListEntry = _CurrentPlayList.Tracks.Keys.First();
                    }
                }

            }
        }

        /// <summary>
        /// Swaps visibility so the play button replaces the pause button. It shows the hover frame
        /// because the pointer is still over that spot.
        /// </summary>
        private void PauseButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PlayButton.Visibility = System.Windows.Visibility.Visible;
            PlayButton.Source = BTN_Play.GetImage(4);
            PauseButton.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Pauses the media and stops the progress timer as soon as the button is pressed. The
        /// visual swap waits for MouseUp.
        /// </summary>
        private void PauseButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PauseButton.Source = (BTN_Pause.GetImage(1));
            MainView.Pause();
            ProgressTimer.Enabled = false;
        }


        private void PauseButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PauseButton.Source = BTN_Pause.GetImage(0);
        }

        private void PauseButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PauseButton.Source = BTN_Pause.GetImage(4);
        }

        /// <summary>
        /// Mirror of PauseButton_MouseUp: shows the pause button in its hover frame and hides the
        /// play button.
        /// </summary>
        private void PlayButton_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PauseButton.Source = BTN_Pause.GetImage(4);
            PauseButton.Visibility = System.Windows.Visibility.Visible;
            PlayButton.Visibility = System.Windows.Visibility.Hidden;

        }

        /// <summary>
        /// Resumes whatever Source is loaded and restarts the progress timer.
        /// </summary>
        private void PlayButton_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PlayButton.Source = (BTN_Play.GetImage(1));
            MainView.Play();
            ProgressTimer.Enabled = true;
        }

        /// <summary>
        /// Restores the resting frame when the pointer leaves.
        /// </summary>
        private void PlayButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PlayButton.Source = BTN_Play.GetImage(0);
        }

        private void PlayButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PlayButton.Source = BTN_Play.GetImage(4);
        }


    }
}
