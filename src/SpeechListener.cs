/*
 * Turns microphone audio into recognised sentences and topics using an external whisper.cpp
 * program, and installs that program and a model on request. Start resets state, writes default
 * phrase files if they are missing and loads the phrase list. When the program and a model are
 * found, it launches two background threads. The capture thread cuts the mic stream into sentences
 * by loudness and hands them to the worker through the bounded _segments queue. The worker writes
 * each sentence to a wav file, runs the program on it, filters the output and pushes a Heard into
 * Results. Download runs on the thread pool and reports only through Status, and a delayed restart
 * from RequestRestart happens only if Update is called regularly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader;
using MelonLoader.Utils;

namespace NpcVoiceMod
{
    /// <summary>
    /// Listens to the microphone using OpenAI's Whisper model (via the offline
    /// whisper.cpp program). This is the modern way to do speech recognition:
    /// good enough to transcribe natural sentences like "how are you" or
    /// "what's your name" - things the old built-in Windows recognizer could
    /// not do well.
    ///
    /// Everything runs locally, no account needed.
    ///
    /// Pieces used:
    ///   - whisper-cli.exe : the Whisper program
    ///   - ggml-*.bin      : the language model (small = better, base = faster)
    ///   - A speech-start/end detector turns the mic stream into short sentences.
    ///
    /// Both the program and the model are downloaded once with the
    /// "Download Speech Engine" button. They are looked for in
    /// UserData\NPCVoiceLines\_Whisper\
    /// </summary>
    public static class SpeechListener
    {
        /// <summary>
        /// True from Start's launch of the threads until Stop, or until the capture thread fails to
        /// open the microphone; a missing install leaves it false, because Start returns before
        /// setting it.
        /// </summary>
        public static bool Running => _running;
        /// <summary>
        /// Set by other code; the capture thread queues a finished sentence only while this is true
        /// or within 2 seconds after it was last seen true.
        /// </summary>
        public static volatile bool Active;
        /// <summary>
        /// Loudness of the latest 20 ms window, its RMS times 10 clamped to 1; an RMS of 0.05 gives
        /// 0.5.
        /// </summary>
        public static float Level { get; private set; }
        public static string Status { get; private set; } = "Off";
        /// <summary>
        /// Divides the speech threshold, with values below 0.2 treated as 0.2, so a higher value
        /// lets quieter sound count as speech.
        /// </summary>
        public static float Sensitivity = 1f;
        public static string LastText { get; private set; } = "";

        /// <summary>
        /// Topic is null when no phrase matched; the worker always sets Confidence to 1 and
        /// FromSentence to true.
        /// </summary>
        public struct Heard
        {
            public string Topic;        // e.g. "Hello", "Insult"
            public string Text;         // what the microphone heard
            public float Confidence;    // always 1 for Whisper (kept for compatibility)
            public bool FromSentence;   // always true now
        }
        /// <summary>
        /// Filled by the worker thread and drained elsewhere; the concurrent queue lets both sides
        /// run without a lock.
        /// </summary>
        public static readonly ConcurrentQueue<Heard> Results = new ConcurrentQueue<Heard>();

        private static string Folder => Path.Combine(MelonEnvironment.UserDataDirectory, "NPCVoiceLines");
        public static string PhraseFileDe => Path.Combine(Folder, "_SpeechPhrases_German.txt");
        public static string PhraseFileEn => Path.Combine(Folder, "_SpeechPhrases_English.txt");
        /// <summary>
        /// Downloaded program and models live here: FindExe searches it recursively and FindModel
        /// only its top level, which matches where Download unpacks the zip and saves the model.
        /// </summary>
        public static string WhisperFolder => Path.Combine(Folder, "_Whisper");

        /// <summary>whisper-cli.exe (newer builds) or main.exe (older builds).</summary>
        public static string FindExe()
        {
            try
            {
                // The first name found wins, so whisper-cli.exe anywhere below the folder is
                // preferred over main.exe; any file-system error yields null, as if nothing were
                // installed.
                if (!Directory.Exists(WhisperFolder)) return null;
                foreach (var name in new[] { "whisper-cli.exe", "main.exe" })
                {
                    var f = Directory.GetFiles(WhisperFolder, name, SearchOption.AllDirectories).FirstOrDefault();
                    if (f != null) return f;
                }
            }
            catch { }
            return null;
        }
        public static string FindModel(SpeechQuality q)
        {
            try
            {
                if (!Directory.Exists(WhisperFolder)) return null;
                // Best looks for a name starting with ggml-small and every other quality for
                // ggml-base; if none matches, any ggml-*.bin is used, so Installed(Best) is also
                // true with only a base model present.
                var want = q == SpeechQuality.Best ? "ggml-small" : "ggml-base";
                var all = Directory.GetFiles(WhisperFolder, "ggml-*.bin", SearchOption.TopDirectoryOnly);
                return all.FirstOrDefault(f => Path.GetFileName(f).StartsWith(want)) ?? all.FirstOrDefault();
            }
            catch { return null; }
        }
        public static bool Installed(SpeechQuality q)
        {
            // Start refuses to launch the threads unless both lookups succeed.
            return FindExe() != null && FindModel(q) != null;
        }

        public static bool Downloading => _downloading;

        private static string ModelUrl(SpeechQuality q)
        {
            // "small" = best quality, "base" = faster
            return q == SpeechQuality.Best
                ? "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small-q5_1.bin"
                : "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base-q5_1.bin";
        }

        // whisper.cpp changed its release layout over time,
        // so try several sources with fallbacks.
        static readonly string[] BinUrls =
        {
            // newest releases: the 64-bit Release build, named "whisper-bin-...zip"
            "https://github.com/ggml-org/whisper.cpp/releases/latest/download/whisper-bin-x64.zip",
            "https://github.com/ggml-org/whisper.cpp/releases/download/v1.7.6/whisper-bin-x64.zip",
            "https://github.com/ggml-org/whisper.cpp/releases/download/v1.7.5/whisper-bin-x64.zip",
            "https://github.com/ggml-org/whisper.cpp/releases/download/v1.7.4/whisper-bin-x64.zip",
            // older repository location
            "https://github.com/ggerganov/whisper.cpp/releases/latest/download/whisper-bin-x64.zip",
        };

        /// Downloads the Whisper program (whisper.cpp Windows build) and the
        /// selected model. Done once; they are then reused for every language switch.
        public static void Download(SpeechQuality q, Action<bool> done)
        {
            // A second call while a download runs returns at once without ever calling done.
            if (_downloading) return;
            _downloading = true;
            // The work runs on the thread pool, so done is invoked on a pool thread rather than
            // the caller's thread, and gets true or false for success.
            Task.Run(async () =>
            {
                var ok = false;
                try
                {
                    Directory.CreateDirectory(WhisperFolder);

                    using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
                    {
                        http.DefaultRequestHeaders.UserAgent.ParseAdd("AvatarNPCs-BONELAB-Mod");

                        // The program is fetched only when none is found; if only the model is
                        // missing, this block is skipped.
                        if (FindExe() == null)
                        {
                            var zip = Path.Combine(WhisperFolder, "whisper-bin-x64.zip");
                            bool got = false;
                            // Sources are tried in order and the first complete download wins; a
                            // partial zip from a failed attempt is overwritten by File.Create on
                            // the next one.
                            foreach (var url in BinUrls)
                            {
                                try
                                {
                                    Status = "Downloading Whisper program...";
                                    MelonLogger.Msg("[Speech] downloading " + url);
                                    await DownloadFile(http, url, zip, "Whisper program");
                                    got = true;
                                    break;
                                }
                                catch (Exception e)
                                {
                                    MelonLogger.Warning("[Speech] " + url + " failed: " + e.Message);
                                }
                            }
                            if (!got) throw new Exception("could not download the Whisper program");
                            Status = "Unpacking...";
                            var dir = Path.Combine(WhisperFolder, "bin");
                            // The old bin folder is removed first because ExtractToDirectory
                            // throws when a file it would extract already exists.
                            if (Directory.Exists(dir)) Directory.Delete(dir, true);
                            ZipFile.ExtractToDirectory(zip, dir);
                            try { File.Delete(zip); } catch { }
                            // The archive's layout is not otherwise checked, so a zip without a
                            // usable executable is reported here as a failed download.
                            if (FindExe() == null) throw new Exception("whisper-cli.exe not found in the download");
                        }

                        // always make sure the selected model is present
                        var modelName = q == SpeechQuality.Best ? "ggml-small-q5_1.bin" : "ggml-base-q5_1.bin";
                        var model = Path.Combine(WhisperFolder, modelName);
                        // The model is written under a .part name and renamed only after the whole
                        // body has arrived, so an interrupted download never leaves a file under
                        // the final name for this check to accept.
                        if (!File.Exists(model))
                        {
                            MelonLogger.Msg("[Speech] downloading " + ModelUrl(q));
                            await DownloadFile(http, ModelUrl(q), model + ".part", "speech model");
                            File.Move(model + ".part", model, true);
                        }

                        ok = true;
                        Status = "Installed";
                        MelonLogger.Msg("[Speech] Whisper installed in " + WhisperFolder);
                    }
                }
                catch (Exception e)
                {
                    Status = "Download failed: " + e.Message;
                    MelonLogger.Error("[Speech] download failed: " + e);
                }

                // Cleared before the callback, so done may start another download.
                _downloading = false;
                try { done?.Invoke(ok); } catch { }
            });
        }

        /// <summary>
        /// Streams a URL to a file and reports progress through Status; an HTTP error status
        /// throws, which Download turns into trying the next source or into an overall failure.
        /// </summary>
        static async System.Threading.Tasks.Task DownloadFile(System.Net.Http.HttpClient http, string url, string path, string what)
        {
            // A mirror set in the preferences (scheme and host) takes the place of GitHub's and HuggingFace's.
            if (!string.IsNullOrEmpty(Settings.DownloadMirror.Value)) url = Settings.DownloadMirror.Value.TrimEnd('/') + new Uri(url).AbsolutePath;
            // ResponseHeadersRead returns once the headers arrive, so the body is copied in 64 KiB
            // pieces instead of being buffered in memory first.
            using (var resp = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                // -1 marks a response without Content-Length.
                var total = resp.Content.Headers.ContentLength ?? -1L;
                using (var src = await resp.Content.ReadAsStreamAsync())
                using (var dst = File.Create(path))
                {
                    var buf = new byte[65536];
                    long done = 0; int lastStep = -1; int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, n);
                        done += n;
                        // Example: with a total of 200,000,000 bytes and 3,000,000 read, this
                        // gives 1; Status changes only when the whole percentage changes, about a
                        // hundred times per file.
                        var pct = total > 0 ? (int)(done * 100 / total) : -1;
                        // Without a length the status moves on with each whole megabyte instead.
                        var step = pct >= 0 ? pct : (int)(done / 1048576);
                        if (step != lastStep)
                        {
                            lastStep = step;
                            Status = "Downloading " + what + ": " + (pct >= 0 ? pct + "%" : step + " MB");
                        }
                    }
                }
            }
        }
        /// <summary>New UI language or quality: restart after a short delay.</summary>
        public static void RequestRestart(SpeechLanguage lang)
        {
            // A further request before the delay runs out replaces the language and pushes the
            // restart back to one second from now.
            _restartLang = lang;
            _restartAt = UnityEngine.Time.realtimeSinceStartup + 1f;
            Status = "Restarting...";
        }
        public static void Update()
        {
            // _restartAt of -1 means no restart is pending; Stop also clears it, so a Stop during
            // the delay cancels the restart.
            if (_restartAt > 0 && UnityEngine.Time.realtimeSinceStartup >= _restartAt)
            {
                _restartAt = -1;
                Start(_restartLang);
            }
        }
        public static void Configure(SpeechQuality q, string micName)
        {
            // The quality applies at once, because Transcribe looks up the model for each
            // sentence; the microphone applies only at the next Start, because the capture thread
            // opens _device once.
            _quality = q;
            // device index for whisper-cli: -1 = default
            _device = -1;
            if (!string.IsNullOrEmpty(micName))
            {
                var names = WaveIn.DeviceNames();
                var i = names.IndexOf(micName);
                // The name list has one more entry than there are device indices, its first
                // standing for the default, as the capture thread's log lookup at _device + 1
                // shows; a name at position i maps to device i - 1, and a name found first or not
                // at all keeps -1.
                if (i > 0) _device = i - 1;
            }
        }

        public static void Start(SpeechLanguage lang)
        {
            // Stopping first ends any running threads and drops queued sentences, so Start also
            // serves as a restart.
            Stop();

            // whisper needs the language code: "de", "en" ... (auto = from UI language)
            _german = lang == SpeechLanguage.German ||
                      (lang == SpeechLanguage.Auto &&
                       System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName == "de");
            // Auto follows the operating system's UI language: German only when its code is de,
            // English for everything else.
            _lang = _german ? "de" : "en";

            try
            {
                Directory.CreateDirectory(Folder);
                // Default phrase files are written only when missing, so edits survive; errors are
                // ignored here, and Combined falls back to the built-in text.
                if (!File.Exists(PhraseFileDe)) File.WriteAllText(PhraseFileDe, DefaultGerman, Encoding.UTF8);
                if (!File.Exists(PhraseFileEn)) File.WriteAllText(PhraseFileEn, DefaultEnglish, Encoding.UTF8);
            }
            catch { }

            LoadPhrases(lang, _german);

            // Without the program and a model, no thread is started and Running stays false.
            if (!Installed(_quality))
            {
                Status = "Not installed - press 'Download Speech Engine'";
                return;
            }

            // Must be set before the threads start, or their loops would exit at once. Status too,
            // or it could overwrite what the capture thread reports.
            _running = true;
            Status = "Starting...";
            _capture = new Thread(CaptureLoop) { IsBackground = true, Name = "NpcVoiceMod-Mic" };
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "NpcVoiceMod-Whisper" };
            _capture.Start();
            _worker.Start();
        }

        public static void Stop()
        {
            // A pending delayed restart is cancelled as well.
            _restartAt = -1;
            _running = false;
            // Joins are time-limited, so the caller blocks at most 700 ms. A busy thread finishes
            // its current step and then leaves, as _running is false or, after a new Start, it is
            // no longer the current thread.
            try { _capture?.Join(500); } catch { }
            try { _worker?.Join(200); } catch { }
            _worker = null;
            _capture = null;
            // Sentences still queued from the old session are discarded, so a new worker does not
            // transcribe them.
            while (_segments.TryTake(out _)) { }
            Status = "Off";
        }

        // ---------- capture thread: detect speech and cut out sentences ----------

        static void CaptureLoop()
        {
            // The using block closes the microphone whenever the loop ends, including on a failed
            // open.
            using (var mic = new WaveIn())
            {
                string err;
                // A failed open clears _running, which also makes the worker loop end.
                if (!mic.Open(_device, out err))
                {
                    Status = "Microphone error: " + err;
                    MelonLogger.Warning("[Speech] " + Status);
                    _running = false;
                    return;
                }
                Status = "Listening (" + _lang + ")";
                MelonLogger.Msg("[Speech] Whisper listening, language " + _lang + ", mic '" + WaveIn.DeviceNames()[_device + 1] + "'");

                const int win = 320;                 // 20 ms at 16 kHz
                // Holds samples read but not yet cut into windows; a remainder shorter than a
                // window stays at the front for the next pass.
                var buf = new List<float>(WaveIn.SampleRate);
                var pre = new Queue<float[]>();      // ~300 ms kept before the voice starts
                const int preChunks = 15;            // 15 * 20ms = 300ms
                // Sized for 8 seconds of samples, the longest sentence the loop records before
                // cutting.
                var seg = new List<float>(WaveIn.SampleRate * 8);

                // Running noise-floor estimate in RMS, starting at 0.010 and updated only from
                // quiet windows while no sentence is being recorded.
                float noise = 0.010f;
                int speechRun = 0, quietRun = 0;
                bool talking = false;
                // Seconds value when Active was last seen true; -100 makes the 2-second grace
                // period already expired at start.
                float lastActive = -100f;
                const int minSpeech = 3;             // 60 ms of voice to start recording
                const int endSilence = 35;           // 700 ms of quiet = sentence over

                // The identity check ends this thread when Stop plus Start has installed a new
                // capture thread, even though _running is true again.
                while (_running && Thread.CurrentThread == _capture)
                {
                    mic.Read(buf);
                    int consumed = 0;
                    while (buf.Count - consumed >= win)
                    {
                        var f = new float[win];
                        buf.CopyTo(consumed, f, 0, win);
                        consumed += win;

                        double sum = 0;
                        for (int k = 0; k < win; k++) sum += f[k] * f[k];
                        float rms = (float)Math.Sqrt(sum / win);
                        Level = Math.Min(1f, rms * 10f);
                        // Example: with noise at 0.010 and Sensitivity 1, the threshold is
                        // max(0.012, 0.032) = 0.032; Sensitivity 2 halves it to 0.016, and
                        // Sensitivity 0.1 is treated as 0.2, giving 0.16.
                        float thr = Math.Max(0.012f, noise * 3.2f) / Math.Max(0.2f, Sensitivity);
                        bool isSpeech = rms > thr;

                        if (!talking)
                        {
                            // The 0.98/0.02 moving average follows the background slowly and skips
                            // windows judged as speech, so speech does not raise its own
                            // threshold.
                            if (!isSpeech) noise = noise * 0.98f + rms * 0.02f;
                            // The window enters the pre-roll before the start check, so a started
                            // sentence holds the three speech windows plus up to twelve earlier
                            // ones.
                            pre.Enqueue(f);
                            while (pre.Count > preChunks) pre.Dequeue();
                            // Any quiet window resets the count, so only three speech windows in a
                            // row, 60 ms, start a sentence.
                            speechRun = isSpeech ? speechRun + 1 : 0;
                            if (speechRun >= minSpeech)
                            {
                                talking = true;
                                quietRun = 0;
                                seg.Clear();
                                foreach (var c in pre) seg.AddRange(c);
                                pre.Clear();
                            }
                        }
                        else
                        {
                            seg.AddRange(f);
                            // A speech window resets the quiet count; 35 quiet windows in a row
                            // end the sentence, and so does reaching 8 seconds of samples.
                            quietRun = isSpeech ? 0 : quietRun + 1;
                            if (quietRun >= endSilence || seg.Count >= WaveIn.SampleRate * 8)
                            {
                                talking = false;
                                speechRun = 0;
                                float sec = seg.Count / (float)WaveIn.SampleRate;
                                if (Active) lastActive = Environment.TickCount / 1000f;
                                // only while active, or up to 2 s after it ended
                                bool authorised = Active || (Environment.TickCount / 1000f - lastActive) < 2f;
                                if (sec >= 0.45f && authorised)
                                {
                                    // TryAdd does not wait: with three sentences already queued,
                                    // the new one is dropped and only logged; ToArray gives the
                                    // worker its own copy, because seg is reused.
                                    if (!_segments.TryAdd(seg.ToArray()))
                                        MelonLogger.Msg("[Speech] busy, skipped a sentence");
                                }
                                seg.Clear();
                            }
                        }
                    }
                    // Processed windows are removed in one step after the inner loop instead of
                    // once per window.
                    if (consumed > 0) buf.RemoveRange(0, consumed);
                    if (Active) lastActive = Environment.TickCount / 1000f;
                    Thread.Sleep(20);
                }
            }
        }

        // ---------- worker thread: run whisper on each sentence ----------

        static void WorkerLoop()
        {
            // The same identity check as the capture loop lets an old worker end after a restart.
            while (_running && Thread.CurrentThread == _worker)
            {
                float[] sentence;
                // The 200 ms timeout lets the loop recheck _running and its thread identity while
                // no sentence waits.
                try { if (!_segments.TryTake(out sentence, 200)) continue; }
                catch { continue; }

                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var text = Transcribe(sentence);
                    sw.Stop();
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    // strip Whisper non-speech annotations: "[Musik]", "(Applaus)", "*Musik*"
                    var clean = Regex.Replace(text, @"\[[^\]]*\]|\([^\)]*\)|\*[^\*]*\*", " ").Trim();
                    var low = text.ToLowerInvariant();
                    // Hallucination fragments are looked for in the raw lower-cased text, so
                    // fragments inside stripped annotations still count; a result with nothing
                    // left after stripping is noise too.
                    var isNoise = clean.Length == 0 ||
                                  Hallucinations.Any(h => low.Contains(h));
                    if (isNoise) { MelonLogger.Msg("[Speech] ignored noise: '" + text + "'"); continue; }

                    LastText = clean;
                    // Topic may be null; the sentence is still queued with its text.
                    var topic = MatchTopic(clean);
                    MelonLogger.Msg("[Speech] Whisper heard '" + clean + "' -> " + (topic ?? "no topic") + " (" + sw.ElapsedMilliseconds + " ms)");
                    Results.Enqueue(new Heard { Topic = topic, Text = clean, Confidence = 1f, FromSentence = true });
                }
                catch (Exception e)
                {
                    // A failure ends only this sentence; the loop goes on to the next one, and
                    // Status shows the error.
                    MelonLogger.Warning("[Speech] whisper failed: " + e.Message);
                    Status = "Whisper error: " + e.Message;
                }
            }
        }

        /// <summary>
        /// Passed as the --prompt value inside double quotes; neither text contains a double quote.
        /// </summary>
        static string Prompt()
        {
            // shows Whisper the kind of sentences to expect (improves accuracy)
            return _german
                ? "Hallo! Wie geht's? Danke. Tschüss. Was kostet das? Ich hätte gerne das hier bitte. Hände hoch! Folge mir. Warte hier. Ich bin traurig. Erzähl einen Witz. Wie heißt du? Du Idiot. Ich habe Hunger. Kannst du tanzen?"
                : "Hello! How are you? Thanks. Goodbye. How much is this? I'd like this one please. Hands up! Follow me. Wait here. I'm sad. Tell me a joke. What's your name? You idiot. I'm hungry. Can you dance?";
        }

        /// <summary>Runs whisper-cli on the captured sentence (returns plain text).</summary>
        static string Transcribe(float[] samples)
        {
            // Program and model are looked up for every sentence, so a quality change or a newly
            // downloaded model is picked up without a restart.
            var exe = FindExe();
            var model = FindModel(_quality);
            if (exe == null || model == null) throw new Exception("Whisper not installed");

            // write the sentence as a wav (whisper-cli wants a file)
            var wav = Path.Combine(WhisperFolder, "_last_sentence.wav");
            // The same file is rewritten for each sentence, and only the single worker thread
            // writes it.
            Wav.Write(wav, samples, 1, WaveIn.SampleRate);

            // Example: 8 processors give 8 / 3 = 2 threads, 12 give 4, and 24 give 8, capped at 4;
            // anything below 9 gives 2.
            var threads = Math.Max(2, Math.Min(4, Environment.ProcessorCount / 3));
            // -l language  -t threads  -nt = no timestamps  -np = no progress/debug text
            var args = "-m \"" + model + "\" -f \"" + wav + "\" -l " + _lang + " -t " + threads +
                       " -nt --prompt \"" + Prompt() + "\"";

            // some builds don't support -np; try with it, fall back to without it
            string stdout, stderr; int code;
            stdout = Run(exe, args + (_noPrintFlag ? "" : " -np"), out code, out stderr);
            // When the first run with -np fails and stderr mentions unknown or error:, the flag
            // stays set for the rest of the process and the run is repeated without -np.
            if (code != 0 && !_noPrintFlag && (stderr.Contains("unknown") || stderr.Contains("error: ")))
            {
                _noPrintFlag = true;
                stdout = Run(exe, args, out code, out stderr);
            }
            // The message carries the exit code and the last non-blank stderr line.
            if (code != 0) throw new Exception("exit code " + code + " " +
                (stderr.Split('\n').LastOrDefault(l => l.Trim().Length > 0) ?? ""));

            // keep only the spoken text lines (drop any stray timestamps/info)
            var sb = new StringBuilder();
            foreach (var raw in stdout.Split('\n'))
            {
                var l = raw.Trim();
                if (l.Length == 0) continue;
                // Lines starting with the program's log prefixes are skipped, and a leading [start
                // --> end] timestamp is removed; the remaining lines are joined with single
                // spaces.
                if (l.StartsWith("whisper_") || l.StartsWith("system_info") || l.StartsWith("main:") || l.StartsWith("ggml_")) continue;
                l = Regex.Replace(l, @"^\[[0-9:\.\s\->]+\]\s*", "");   // strip [00:00:00.000 --> ...]
                sb.Append(l).Append(' ');
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns stdout and passes the exit code and stderr out; if the process has not exited
        /// within 20 s of stdout ending, it is killed and the result is code -1, err "timeout" and
        /// empty output.
        /// </summary>
        static string Run(string exe, string args, out int code, out string err)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe, Arguments = args, UseShellExecute = false,
                CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            using (var p = Process.Start(psi))
            {
                // Lowering priority can fail, for example once the process has already ended, and
                // that failure is ignored.
                try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
                // Stderr is read asynchronously while this thread drains stdout, so a full stderr
                // pipe cannot stall the process.
                var errTask = p.StandardError.ReadToEndAsync();
                var o = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } code = -1; err = "timeout"; return ""; }
                code = p.ExitCode;
                err = errTask.Result ?? "";
                return o;
            }
        }

        // ------------------------------------------------------------------
        // Recognition phrases per language. Each line: "Topic|phrase|phrase|..."
        // ------------------------------------------------------------------
        public const string DefaultGerman =
@"# Topic|phrase|phrase|...   (you can add your own phrases, then restart Voice Commands)
Hello|hallo|hi|hey|guten tag|guten morgen|guten abend|servus|moin|grüß dich|na du
HowAreYou|wie gehts|wie geht es dir|wie gehts dir|alles gut|alles klar bei dir|was geht
Insult|du bist dumm|du idiot|halt die klappe|du bist hässlich|du nervst|verschwinde|du opfer|du depp
Sad|ich bin traurig|mir geht es schlecht|ich bin so traurig|ich muss weinen|mir gehts nicht gut|ich fühle mich schlecht
Goodbye|tschüss|tschau|bis dann|auf wiedersehen|bis später|ciao|man sieht sich
Thanks|danke|danke schön|vielen dank|dankeschön|merci
Compliment|du siehst gut aus|du bist cool|du bist nett|schönes outfit|du bist toll
Joke|erzähl einen witz|erzähl mir einen witz|sag was lustiges|mach einen witz
Name|wie heißt du|wer bist du|was ist dein name
Sorry|entschuldigung|tut mir leid|sorry|verzeihung
Order|das hier bitte|ich hätte gerne das|ich nehme das|einmal das bitte|ich möchte das kaufen|ich will das kaufen
Price|was kostet das|wie viel kostet das|wie teuer ist das|was kostet das hier
Help|kannst du mir helfen|hilf mir|ich brauche hilfe|hilfe
Dance|tanz|tanz mal|kannst du tanzen|lass uns tanzen
Love|ich liebe dich|ich mag dich|du bist mein freund
Hungry|ich habe hunger|ich hab hunger|was gibt es zu essen|hast du was zu essen
HandsUp|hände hoch|überfall|keine bewegung|stehen bleiben
FollowMe|folge mir|komm mit|komm her|mitkommen
Stay|warte hier|bleib hier|bleib stehen|warte
";

        // Keywords only (appended to the phrase list)
        public const string KeywordsGerman =
@"Hello|servus|moin|hallöchen|grüß gott|hallo
HowAreYou|wie geht|wie gehts|alles fit|wie läuft
Insult|idiot|dumm|depp|blöd|hässlich|halt die klappe|halts maul|opfer|trottel|vollidiot|nervst
Sad|traurig|weinen|weine|schlecht drauf|deprimiert|einsam|heulen
Goodbye|tschüss|tschau|ciao|bis bald|bis dann|wiedersehen
Thanks|danke|dankeschön
Compliment|siehst gut aus|bist cool|bist nett|gefällt mir|bist toll|bist süß
Joke|witz|lustig|witze
Name|wie heißt|dein name|wer bist
Sorry|entschuldigung|tut mir leid|verzeihung
Order|ich nehme|ich hätte gern|ich hätte gerne|kaufen|bestellen|einmal bitte
Price|kostet|preis|teuer|wie viel
Help|hilfe|helfen|hilf mir
Dance|tanzen|tanz
Love|liebe dich|mag dich|verliebt
Hungry|hunger|hungrig|essen
HandsUp|hände hoch|überfall
FollowMe|folge mir|folg mir|komm mit|mitkommen
Stay|warte|bleib hier|bleib stehen
";

        // Same words for English (checked against English sentences).
        public const string KeywordsEnglish =
@"Hello|hello|hey|hi there|good morning
HowAreYou|how are you|how is it going|you good
Insult|idiot|stupid|dumb|ugly|shut up|loser
Sad|sad|cry|crying|depressed|lonely|upset
Goodbye|goodbye|bye|see you
Thanks|thanks|thank you
Compliment|look good|you are cool|you are nice|i like you
Joke|joke|funny
Name|your name|who are you
Sorry|sorry|apologize
Order|i will take|i would like|buy|order
Price|cost|price|expensive|how much
Help|help
Dance|dance|dancing
Love|love you
Hungry|hungry|food|eat
HandsUp|hands up|freeze
FollowMe|follow me|come with me
Stay|wait|stay
";

        // ------------------------------------------------------------------
        // Spoken-sentence library for Whisper. Each line: "Topic|phrase|phrase|..."
        // Whisper returns the whole spoken sentence; the longest phrase
        // contained in it decides the topic.
        // ------------------------------------------------------------------
        public const string DefaultEnglish =
@"# Topic|phrase|phrase|...   (you can add your own phrases, then restart Voice Commands)
Hello|hello|hi|hey|good morning|good evening|what's up|howdy
HowAreYou|how are you|how are you doing|you okay|how's it going
Insult|you are stupid|you idiot|shut up|you are ugly|go away|you are annoying
Sad|i am sad|i feel bad|i want to cry|i'm sad|i'm not okay
Goodbye|goodbye|bye|see you|see you later|bye bye
Thanks|thanks|thank you|thank you very much|cheers
Compliment|you look good|you are cool|you are nice|nice outfit
Joke|tell me a joke|tell a joke|say something funny
Name|what is your name|who are you|what's your name
Sorry|sorry|i'm sorry|excuse me|my bad
Order|this one please|i would like this|i'll take this|i want to buy this
Price|how much is this|how much does it cost|what does it cost
Help|can you help me|help me|i need help|help
Dance|dance|can you dance|let's dance
Love|i love you|i like you|you are my friend
Hungry|i am hungry|i'm hungry|do you have food
HandsUp|hands up|freeze|don't move
FollowMe|follow me|come with me|come here
Stay|wait here|stay here|stop|wait
";

        /// <summary>
        /// The user's file text comes first, with the built-in keywords appended; if the file can't
        /// be read, the built-in default phrases take its place, and the keywords are appended
        /// either way.
        /// </summary>
        static string Combined(bool german)
        {
            string text;
            try { text = File.ReadAllText(german ? PhraseFileDe : PhraseFileEn, Encoding.UTF8); }
            catch { text = german ? DefaultGerman : DefaultEnglish; }
            return text + "\n" + (german ? KeywordsGerman : KeywordsEnglish);
        }

        /// <summary>
        /// Sorted by needle length, longest first; null until the first load, then replaced as a
        /// whole, so a reader never sees a half-built list.
        /// </summary>
        static List<(string needle, string topic)> _phrases;

        public static void LoadPhrases(SpeechLanguage lang, bool german)
        {
            var list = new List<(string needle, string topic)>();
            try
            {
                foreach (var raw in Combined(german).Split('\n'))
                {
                    var line = raw.Trim();
                    // Blank and # lines are skipped, as are lines without a |; the first field is
                    // the topic and each further field is one phrase.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    var parts = line.Split('|');
                    if (parts.Length < 2) continue;
                    for (int i = 1; i < parts.Length; i++)
                    {
                        var p = Normalize(parts[i]);
                        // A single letter normalises to " a ", trimmed length 1, and an empty
                        // field to spaces only; both are dropped.
                        if (p.Trim().Length > 1) list.Add((p, parts[0].Trim()));
                    }
                }
            }
            catch (Exception e) { MelonLogger.Warning("[Speech] phrases: " + e.Message); }

            // longest phrase first = most specific match wins
            list.Sort((a, b) => b.needle.Length.CompareTo(a.needle.Length));
            _phrases = list;
        }

        /// <summary>Lower-case, umlauts and apostrophes replaced, punctuation removed, words padded.</summary>
        public static string Normalize(string s)
        {
            // Example: "Wie geht's?" loses its apostrophe to "wie gehts?", the question mark then
            // becomes a space, and the result is " wie gehts "; "Grüß" becomes "gruess".
            s = (s ?? "").ToLowerInvariant()
                .Replace("ß", "ss").Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
                .Replace("'", "").Replace("’", "");
            var sb = new StringBuilder();
            foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            // Collapsing spaces and padding both ends make Contains match whole words only: " hi "
            // is found in " hi there " but not in " this ".
            return " " + string.Join(" ", sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";
        }

        public static string MatchTopic(string sentence)
        {
            // Without a prior load, the German list is used.
            if (_phrases == null) LoadPhrases(SpeechLanguage.Auto, true);
            var n = Normalize(sentence);
            // longest/most specific phrase across all topics wins
            foreach (var (needle, topic) in _phrases)
            {
                if (n.Contains(needle)) return topic;
            }
            return null;
        }

        // Whisper output fragments that mean "I heard only noise/music/silence".
        static readonly string[] Hallucinations =
        {
            "untertitel", "zdf", "amara", "swr", "copyright", "www.", "abonnier",
            "fürs zuschauen", "für ihre aufmerksamkeit", "thanks for watching", "subtitles",
            "subscribe", "musik]", "[musik", "*musik", "(musik", "applaus"
        };

        // ------------------------------------------------------------------
        // Recording thread + worker thread + threading state
        // ------------------------------------------------------------------
        static volatile bool _running;
        /// <summary>
        /// Both loops compare these with Thread.CurrentThread; Start assigns them before starting
        /// the threads, so each new thread finds itself current.
        /// </summary>
        static volatile Thread _capture, _worker;
        /// <summary>
        /// Holds at most three sentences; the capture thread adds without waiting, and the worker
        /// takes with a timeout.
        /// </summary>
        static readonly BlockingCollection<float[]> _segments =
            new BlockingCollection<float[]>(new ConcurrentQueue<float[]>(), 3);
        /// <summary>
        /// Code passed to the -l option and shown in Status and the log.
        /// </summary>
        static string _lang = "de";
        static bool _german = true;          // which phrase list matches the chosen language
        static bool _noPrintFlag;            // true once -np turns out to be unsupported
        static int _device = -1;             // -1 = microphone chosen in Windows sound settings
        static volatile bool _downloading;
        /// <summary>
        /// Realtime-since-startup value at which Update restarts; -1 means no restart is pending.
        /// </summary>
        static float _restartAt = -1f;
        static SpeechLanguage _restartLang;

        /// <summary>
        /// Chooses the model FindModel looks for: Best means the small model, any other value the
        /// base model.
        /// </summary>
        static SpeechQuality _quality = SpeechQuality.Best;
    }
}
