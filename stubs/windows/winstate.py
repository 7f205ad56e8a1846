# Part of the reg and schtasks stand-ins (Linux only): their shared state, the JSON file named by
# GALTEREN_WINSTATE ("reg" for the registry, "tasks" for the task scheduler).
import fcntl, json, os, sys


def die(msg):
    print(msg, file=sys.stderr)
    sys.exit(1)


def with_state(fn):
    # A side lock file serialises every stand-in call: several engines run at once.
    path = os.environ.get("GALTEREN_WINSTATE") or die("ERROR: GALTEREN_WINSTATE is not set.")
    with open(path + ".lock", "a") as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        text = open(path).read() if os.path.exists(path) else ""
        state = json.loads(text) if text.strip() else {}
        state.setdefault("reg", {}), state.setdefault("tasks", {})
        if fn(state):
            with open(path + ".tmp", "w") as f:
                json.dump(state, f, indent=1, sort_keys=True)
            os.replace(path + ".tmp", path)
