/*
 * STAND-IN for System.Speech.Synthesis.SpeechSynthesizer, which speaks through Windows voices. Here
 * each SpeakAsync hands the text to Debian's espeak-ng (a Mandarin voice when the text holds Chinese
 * characters). LANRAVIK_SPEECH_WAV, when set, names a WAV file espeak-ng writes instead of playing.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace System.Speech.Synthesis {
    public sealed class SpeechSynthesizer : IDisposable {
        Process speaking;

        public void SpeakAsync(string textToSpeak) {
            var start = new ProcessStartInfo("espeak-ng") { UseShellExecute = false, RedirectStandardInput = true };
            if (textToSpeak.Any(c => c >= '\u4e00' && c <= '\u9fff')) start.Arguments = "-v cmn";
            var wav = Environment.GetEnvironmentVariable("LANRAVIK_SPEECH_WAV");
            if (!string.IsNullOrEmpty(wav)) start.Arguments += " -w \"" + wav + "\"";
            // The text goes through standard input, so it is never parsed as options.
            speaking = Process.Start(start);
            speaking.StandardInput.Write(textToSpeak);
            speaking.StandardInput.Close();
        }

        public void SpeakAsyncCancelAll() {
            try { if (speaking != null && !speaking.HasExited) speaking.Kill(); } catch (InvalidOperationException) { }
        }

        public void Dispose() { SpeakAsyncCancelAll(); speaking?.Dispose(); }
    }
}
