# Stand-in for the recording script clsGrabacion.py that paso_3105 copies beside the recording
# scripts. It records nothing: the capture cards are hardware that these machines lack.
print("clsGrabacion stand-in: no capture card on this machine")
