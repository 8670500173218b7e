#!/usr/bin/env bash
# Stand-in for the watchdog agent, a separate program that is not part of this server: it only
# keeps a process named WatchdogAgent running (until stopped), which is all the server looks for.
dir=$(mktemp -d)
cp /bin/sleep "$dir/WatchdogAgent"
exec "$dir/WatchdogAgent" infinity
