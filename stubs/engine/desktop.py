"""Stand-in for DalraRio's casting engine (the phone's video, touch injection and benchmark),
which is not part of this code. DalraRio Desktop starts it as
`python -c "import desktop; raise SystemExit(desktop.main())"` in engine/, writes the session's
config as the first stdin line and then commands (edit, import <base64 JSON>, stop). It answers in
the desktop's line protocol: STATUS, DETAIL, DISPLAY for an input test or a cast, QUALITY, FOCUS and
PROFILE for a cast, LAYOUT with the layout and keys, SHARE for an import, and BENCHSTEP, BENCHROW and
BENCHDONE for a benchmark. It reaches no phone and measures nothing: a cast shows no video and sends
no touches, and a benchmark's fps, p95 and drops are its own figures. It can check no licence, so
it never plays Ultra 120, a Pro mode.
"""
import base64
import json
import sys


def say(kind, value):
    if not isinstance(value, str):
        value = json.dumps(value, separators=(",", ":"))
    print(kind + " " + value, flush=True)


def layout_line(profile, layout, keys):
    layout = layout or {}
    return {"profile": profile, "points": layout.get("points"), "extras": layout.get("extras"),
            "templates": layout.get("templates"), "keys": keys}


def benchmark(kind, edge, rate):
    """Plays each mode once; a phone run measures its stream at the config's capture size and rate."""
    local = kind == "pc"
    rows = []
    for name, ultra, fsr, p95, drops in [("Standard scaling", False, False, 21.4, 0),
                                         ("GPU upscaling", False, True, 24.8, 1), ("Ultra 120", True, False, 9.6, 0)]:
        say("BENCHSTEP", ("Replaying the reference clip: " if local else "Measuring the phone's stream: ") + name)
        # GPU upscaling shows the source at one and a half times its size.
        width = int((1920 if local else edge) * (1.5 if fsr else 1))
        row = {"name": name, "valid": not ultra, "reason": "Ultra 120 needs an active DalraRio Pro licence." if ultra else "",
               "width": width, "height": width * 9 // (16 if local else 20), "fps": 30.0, "p95": p95, "drops": drops,
               "audio": 0, "audio_ok": False, "audioDrops": 0, "ultra": ultra, "fsr": fsr,
               "capture": not local, "edge": 0 if local else edge, "rate": 0 if local else rate}
        say("BENCHROW", row)
        rows.append(row)
    valid = [row for row in rows if row["valid"]]
    say("BENCHDONE", {"local": local, "fast": min(valid, key=lambda row: row["p95"]),
                      "picture": max(valid, key=lambda row: row["width"] * row["height"])})
    return 0


def main():
    line = sys.stdin.readline()
    if not line:
        return 0
    config = json.loads(line)
    profile = config.get("game")
    layout = config.get("layout") or {}
    # The desktop sends the key map inverted: scan code (as text) to action.
    keys = {action: int(scan) for scan, action in (config.get("keymap") or {}).items()}
    if config.get("benchmark"):
        return benchmark(config["benchmark"], config.get("captureEdge"), config.get("captureMbps"))
    display = {"width": 2400, "height": 1080, "degrees": 90, "applied": 90, "estimated": False,
               "preview": bool(config.get("preview"))}
    if display["preview"]:
        say("STATUS", "Input test ready")
        say("DETAIL", "Offline input test on the casting engine stand-in.")
        say("DISPLAY", display)
    else:
        say("STATUS", "Casting over USB")
        say("DISPLAY", display)
        say("QUALITY", "Phone encoder · {} px cap · {} Mbps".format(config.get("captureEdge"), config.get("captureMbps")))
        if config.get("gameProfiles"):
            say("FOCUS", "Android reports the game of profile " + profile + " in front.")
            say("PROFILE", profile)
    commands = []
    if config.get("overlayMode"):
        commands.append("edit")
    if config.get("imported"):
        commands.append(config["imported"])
    while True:
        command = commands.pop(0) if commands else sys.stdin.readline()
        if isinstance(command, str) and command.startswith("import "):
            try:
                command = json.loads(base64.b64decode(command[7:]).decode("utf-8"))
            except ValueError:
                command = None
        if isinstance(command, dict) or command is None:
            # An exported package: {format, version, profile, keys, templates (its points), extras}.
            if not command or command.get("format") != "dalrario-layout" or command.get("version") != 1:
                say("SHARE", "That file is not a DalraRio layout.")
                continue
            profile = command.get("profile")
            layout = {"points": command.get("templates"), "extras": command.get("extras"), "templates": layout.get("templates")}
            keys = command.get("keys") or {}
            say("LAYOUT", layout_line(profile, layout, keys))
            say("SHARE", "Imported layout applied.")
            continue
        command = command.strip() if command else "stop"
        if command == "stop":
            say("STATUS", "Session ended")
            return 0
        if command == "edit":
            say("LAYOUT", layout_line(profile, layout, keys))


if __name__ == "__main__":
    raise SystemExit(main())
