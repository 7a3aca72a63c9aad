"""Transcribes one recording on this computer with faster-whisper and saves three results beside
it, in UTF-8: NAME.txt (the text), NAME.таймкоды.txt (a line per segment led by its start time)
and NAME.srt (subtitles). The model is read offline from the models folder (HF_HOME). Segments are
printed as they arrive; a failure exits 1 with its message on stderr."""
import argparse, os, sys
from faster_whisper import WhisperModel

def clock(seconds, millis=False):
    total = int(round(seconds * 1000))
    text = "%02d:%02d:%02d" % (total // 3600000, total // 60000 % 60, total // 1000 % 60)
    return text + ",%03d" % (total % 1000) if millis else text

def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("media")
    parser.add_argument("--lang", default="ru")
    parser.add_argument("--threads", type=int, default=max(1, (os.cpu_count() or 4) - 1))
    args = parser.parse_args()
    language = args.lang
    model = WhisperModel("small", device="cpu", compute_type="int8", cpu_threads=args.threads, local_files_only=True)
    kwargs = dict(language=language, beam_size=5)
    segments, info = model.transcribe(args.media, **kwargs)
    print("Язык:", info.language, flush=True)
    found = []
    for segment in segments:
        found.append((segment.start, segment.end, segment.text.strip()))
        print("[%s] %s" % (clock(segment.start), found[-1][2]), flush=True)
    base = os.path.splitext(args.media)[0]
    with open(base + ".txt", "w", encoding="utf-8") as f:
        f.write(" ".join(text for _, _, text in found) + "\n")
    with open(base + ".таймкоды.txt", "w", encoding="utf-8") as f:
        f.writelines("[%s] %s\n" % (clock(start), text) for start, _, text in found)
    with open(base + ".srt", "w", encoding="utf-8") as f:
        f.writelines("%d\n%s --> %s\n%s\n\n" % (n, clock(start, True), clock(end, True), text) for n, (start, end, text) in enumerate(found, 1))
    print("Готово:", base + ".txt", flush=True)

try:
    main()
except Exception as error:
    print(error, file=sys.stderr)
    sys.exit(1)
