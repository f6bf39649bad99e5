#!/usr/bin/env bash
# Stand-in for the update server: serves stubs/update-server/ (the app index, this app's
# metadata and the package zip) on 127.0.0.1:8765 with python3's http.server.
cd "$(dirname "$0")/update-server" && exec python3 -m http.server 8765 --bind 127.0.0.1
