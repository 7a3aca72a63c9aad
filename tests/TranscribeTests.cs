/*
 * MainForm.RunPython as the program starts it: the bundled Python's stand-in runs the embedded
 * transcribe.py on a short English recording made here from pocketsphinx's test data.
 */
using System;using System.Diagnostics;using System.IO;using Xunit;
/// <summary>
/// Builds an MP3 from raw 16 kHz mono PCM with ffmpeg in a fresh temp directory and runs
/// MainForm.RunPython on it. It checks the plain, timecoded and SRT outputs written next to the
/// recording. It also checks that a language without a model gives a non-zero result and no extra
/// files.
/// </summary>
public class TranscribeTests{
 static string Recording(){
  string dir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);string media=Path.Combine(dir,"talk.mp3");
  using(Process p=Process.Start(new ProcessStartInfo("ffmpeg","-v error -f s16le -ar 16000 -ac 1 -i /usr/share/pocketsphinx/test/data/goforward.raw "+Common.Quote(media)){UseShellExecute=false})){p.WaitForExit();Assert.Equal(0,p.ExitCode);}
  return media;
 }
 [Theory] [InlineData("en")] [InlineData(null)]
 public void RunPythonWritesTheThreeResults(string lang){
  // Outputs use the recording's path without its extension, for example talk.txt and talk.srt, and
  // a null language must produce the same text as en.
  string media=Recording(),name=Path.ChangeExtension(media,null);
  Assert.Equal(0,MainForm.RunPython(media,lang));
  Assert.Equal("go forward ten meters\n",File.ReadAllText(name+".txt"));
  Assert.Equal("[00:00:00] go forward ten meters\n",File.ReadAllText(name+".таймкоды.txt"));
  // Only whole seconds are fixed in the cue, because the milliseconds depend on the recognizer's
  // timing.
  Assert.Matches("^1\n00:00:00,\\d{3} --> 00:00:02,\\d{3}\ngo forward ten meters\n\n$",File.ReadAllText(name+".srt"));
 }
 [Fact] public void RunPythonFailsWithoutAModelForTheLanguage(){
  string media=Recording();
  // The directory must hold only the recording, so a failed run leaves no partial outputs behind.
  Assert.NotEqual(0,MainForm.RunPython(media,"ru"));Assert.Equal(new[]{media},Directory.GetFiles(Path.GetDirectoryName(media)));
 }
}
