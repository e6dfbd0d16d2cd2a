# Device stand-in profile: a ROM sensor (see README.md). Angles in degrees.
interval 50                   # ms between D records while the program keeps the stream alive (g)
zeroed 0                      # 1: the unit reports Z+ (already zeroed, acceleration on)
angles 0 0 0 0 0 0            # unit A roll pitch yaw, unit B roll pitch yaw
