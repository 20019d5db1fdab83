# Stand-in for the audio fingerprint scripts sarv-finger.py and sarv-finger2.py
# (installed at /home/sarv/sarv-radio/). Usage: python <script> <audio> <out>
# Writes "HEXHASH,offset" lines: a landmark fingerprint (pairs of spectral peaks) at 44100 Hz,
# window 4096, hop 2048, so offsets are in hops. Pure Python; ffmpeg decodes the audio.
import array, cmath, math, subprocess, sys

RATE, WINDOW, HOP = 44100, 4096, 2048
PEAKS_PER_FRAME, FAN_OUT, MAX_DT = 3, 5, 20


def read_audio(path):
    raw = subprocess.run(["ffmpeg", "-v", "error", "-i", path, "-f", "s16le", "-ac", "1", "-ar", str(RATE), "-"],
                         capture_output=True, check=True).stdout
    samples = array.array("h")
    samples.frombytes(raw[:len(raw) - len(raw) % 2])
    return samples


def fft(values):
    n = len(values)
    levels = n.bit_length() - 1
    data = [complex(values[int(format(i, "0%db" % levels)[::-1], 2)]) for i in range(n)]
    size = 2
    while size <= n:
        half = size // 2
        step = cmath.exp(-2j * math.pi / size)
        twiddles = [step ** k for k in range(half)]
        for start in range(0, n, size):
            for k in range(half):
                a = data[start + k]
                b = data[start + k + half] * twiddles[k]
                data[start + k] = a + b
                data[start + k + half] = a - b
        size *= 2
    return data


def peaks(samples):
    hann = [0.5 - 0.5 * math.cos(2 * math.pi * i / (WINDOW - 1)) for i in range(WINDOW)]
    bands = [(10, 40), (40, 80), (80, 160), (160, 320), (320, 640)]
    found = []
    for frame, start in enumerate(range(0, len(samples) - WINDOW + 1, HOP)):
        spectrum = fft([samples[start + i] * hann[i] for i in range(WINDOW)])
        mags = [abs(c) for c in spectrum[:WINDOW // 2]]
        candidates = []
        for lo, hi in bands:
            best = max(range(lo, hi), key=lambda b: mags[b])
            candidates.append((mags[best], best))
        candidates.sort(reverse=True)
        loudest = candidates[0][0]
        for mag, fbin in candidates[:PEAKS_PER_FRAME]:
            if mag > 1000 and mag >= loudest * 0.1:
                found.append((frame, fbin))
    return found


def hashes(found):
    lines = []
    for i, (t1, f1) in enumerate(found):
        paired = 0
        for t2, f2 in found[i + 1:]:
            dt = t2 - t1
            if dt < 1:
                continue
            if dt > MAX_DT or paired >= FAN_OUT:
                break
            lines.append("%03X%03X%02X,%d" % (f1, f2, dt, t1))
            paired += 1
    return lines


def main():
    lines = hashes(peaks(read_audio(sys.argv[1])))
    with open(sys.argv[2], "w") as out:
        out.write("\n".join(lines) + ("\n" if lines else ""))


if __name__ == "__main__":
    main()
