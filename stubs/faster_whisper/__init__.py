"""Stand-in for the faster_whisper package (served by no registry here), with only what
transcribe.py calls: WhisperModel(...) and its transcribe(...), which gives segments with start,
end and text, and an info with language. The work is handed on: ffmpeg decodes the recording to
16 kHz mono, Debian's pocketsphinx recognizes it with its US English model, and the words are
grouped into segments at pauses. The model name, device and threads are taken and not used."""
import collections, subprocess
from pocketsphinx.pocketsphinx import Decoder

MODEL = "/usr/share/pocketsphinx/model/en-us"
PAUSE = 0.5  # seconds between two words that end a segment
Segment = collections.namedtuple("Segment", "start end text")
TranscriptionInfo = collections.namedtuple("TranscriptionInfo", "language")

class WhisperModel:
    def __init__(self, model_size_or_path, device="auto", compute_type="default", cpu_threads=0, local_files_only=False):
        config = Decoder.default_config()
        config.set_string("-hmm", MODEL + "/en-us")
        config.set_string("-lm", MODEL + "/en-us.lm.bin")
        config.set_string("-dict", MODEL + "/cmudict-en-us.dict")
        config.set_string("-logfn", "/dev/null")
        self.decoder = Decoder(config)

    def transcribe(self, audio, language=None, beam_size=5):
        if language not in (None, "en"):
            raise ValueError("Заглушка распознавателя не имеет модели для языка '%s', только 'en'." % language)
        pcm = subprocess.run(["ffmpeg", "-nostdin", "-v", "error", "-i", audio, "-ac", "1", "-ar", "16000", "-f", "s16le", "-"], stdout=subprocess.PIPE, check=True).stdout
        self.decoder.start_utt()
        self.decoder.process_raw(pcm, False, True)
        self.decoder.end_utt()
        frames = self.decoder.get_config().get_int("-frate")
        words = [(s.start_frame / frames, (s.end_frame + 1) / frames, s.word.split("(")[0]) for s in self.decoder.seg() if s.word[0] not in "<["]
        return segments(words), TranscriptionInfo("en")

def segments(words):
    groups = []
    for word in words:
        if not groups or word[0] - groups[-1][-1][1] >= PAUSE:
            groups.append([])
        groups[-1].append(word)
    for group in groups:
        yield Segment(group[0][0], group[-1][1], " ".join(w for _, _, w in group))
