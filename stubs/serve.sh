#!/usr/bin/env bash
# Stand-in for Cell AV's signature server: serves this folder (signature.cas) over HTTP on 127.0.0.1.
# Point Cell AV at it with CELL_SIGNATURE_URL=http://127.0.0.1:${PORT:-8000}/signature.cas
cd "$(dirname "$0")" && exec python3 -m http.server "${PORT:-8000}" --bind 127.0.0.1
