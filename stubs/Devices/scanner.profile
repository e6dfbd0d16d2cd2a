# Device stand-in profile: a scanner (see README.md). Temperatures in °C, distances in cm.
calibration 1000 1000 0 0 0   # sf[0] sf[2] os[0] os[1] os[2]: what the program holds for the unit
reference 256                 # reference count (sent as "Reference = 0100")
ambient 22.0
power 3.30                    # volts (sent as "Power = 0800")
interval 20                   # ms between sample lines (the program ends a scan after 250 ms of silence)
spacing 0.15625               # cm per sample (the program shows distance as (n - 2.5) · 5/32 cm)
length 40                     # cm scanned (default: the last point)
point 0  33.0 32.5            # cm left right, straight lines between points
point 10 33.6 33.6
point 20 34.2 33.4
point 30 33.8 33.9
point 40 33.1 33.0
ncm 33.0 32.5                 # NCM left right
