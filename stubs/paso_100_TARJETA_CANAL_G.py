# Stand-in for the recording template paso_100_TARJETA_CANAL_G.py that paso_3105 copies once per
# medium (paso_100_<card>_<frequency>_<IDMedio>_G.py). It records nothing: no capture card here.
import os, sys
print("recording stand-in:", os.path.basename(sys.argv[0]))
