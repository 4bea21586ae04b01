# Writes rowing-60s.txt, a replay file (format: stubs/Device/Replay.cs) of 60 s of rowing at
# 30 strokes/min and 4 m/s due north. Accelerometer at 50 Hz: the boat's forward acceleration is
# a stroke-rate sine with a second harmonic and a little noise; GPS fixes once a second.
import math, random

random.seed(7)
lines = ["# 60 s of rowing at 30 strokes/min and 4 m/s, due north from 51.5 N 0.12 W.",
         "# Phone flat, screen up, top toward the stern: forward acceleration reads as -y.",
         "# Made by tests/data/make-rowing.py."]
deg_per_m = 1 / 111257.0  # degrees of latitude per metre near 51.5 N
rows = []
for ms in range(0, 60001, 20):
    x = 2 * math.pi * (ms / 1000.0) / 2.0
    a = 0.30 * math.sin(x) + 0.08 * math.sin(2 * x) + random.uniform(-0.01, 0.01)  # in g
    rows.append((ms, 1, "%d accel 0 %.3f 9.810" % (ms, -a * 9.81)))
for s in range(0, 61):
    rows.append((s * 1000, 0, "%d gps %.7f -0.1200000 5 4.0" % (s * 1000, 51.5 + 4.0 * s * deg_per_m)))
rows.sort()
open("rowing-60s.txt", "w").write("\n".join(lines + [r[2] for r in rows]) + "\n")
