"""Stand-in for DalraRio's casting engine (the phone's video, touch injection and benchmark),
which is not part of this code. DalraRio Desktop starts it as
`python -c "import desktop; raise SystemExit(desktop.main())"` in engine/, writes the session's
config as the first stdin line and then commands (edit, import <base64 JSON>, stop). It answers in
the desktop's line protocol: STATUS, DETAIL, DISPLAY for an input test, LAYOUT with the layout and
keys, SHARE for an import, and ERROR for what it cannot do (a benchmark, a phone to cast from).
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
        say("ERROR", "The casting engine stand-in cannot run a benchmark.")
        return 1
    if not config.get("preview"):
        say("STATUS", "Looking for phone")
        say("ERROR", "The casting engine stand-in cannot reach a phone over USB.")
        return 1
    say("STATUS", "Input test ready")
    say("DETAIL", "Offline input test on the casting engine stand-in.")
    say("DISPLAY", {"width": 2400, "height": 1080, "degrees": 90, "applied": 90, "estimated": False, "preview": True})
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
