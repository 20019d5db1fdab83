# Stand-in for the cloud speech service script speech-ibm.py (/home/sarv/server-sarv-deploy/).
# Usage: python speech-ibm.py <clip> <out.json>. No speech is recognised: the transcript says
# which clip was sent and how long it is, in the JSON shape the service answers with.
import json, os, subprocess, sys

clip, out = sys.argv[1], sys.argv[2]
length = subprocess.run(["ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", clip],
                        capture_output=True, text=True).stdout.strip() or "0"
text = "clip %s de %.1f segundos" % (os.path.basename(clip), float(length))
with open(out, "w") as f:
    json.dump({"results": [{"alternatives": [{"transcript": text}]}]}, f)
