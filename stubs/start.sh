#!/usr/bin/env bash
# Starts the stand-in server (stubs/Server) on https://localhost:$STUB_PORT (default 5443) and points the program
# at it. In order:
#   1. makes a self-signed certificate for localhost (SAN DNS:localhost, IP:127.0.0.1) in stubs/Server/state/ if missing;
#   2. adds it to this machine's trusted certificates (/usr/local/share/ca-certificates + update-ca-certificates;
#      .NET on Linux trusts that store);
#   3. writes the program's two client.json files (CallaTia: sign-in, licence, price search; KosztownyTajski: shared
#      price list, shared KNR, contributions, and "publicDataUrl" for the tender board, TED and GUS BDL); a client.json
#      that was there before and did not point here is kept as client.json.before-stubs;
#   4. builds and starts the stand-in in the background (log and pid in stubs/Server/state/) and waits until it answers.
# A stand-in that is already running is left as it is (its data files are read on every request); after changing
# its code, `stubs/start.sh stop && stubs/start.sh`. `stubs/start.sh stop` stops a stand-in this script started.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
server="$here/Server"
state="$server/state"
port="${STUB_PORT:-5443}"
origin="https://localhost:$port"
pidfile="$state/server.pid"
mkdir -p "$state"

running() { [[ -f "$pidfile" ]] && grep -qa Cysator.Stubs.Server "/proc/$(cat "$pidfile")/cmdline" 2>/dev/null; }

stop() {
    if running; then
        local pid
        pid="$(cat "$pidfile")"
        kill "$pid"
        for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.5; done
        echo "stand-in stopped (pid $pid)"
    fi
    rm -f "$pidfile"
}

if [[ "${1:-}" == "stop" ]]; then
    stop
    exit 0
fi

# 1. Certificate for localhost.
if [[ ! -s "$state/localhost.crt" || ! -s "$state/localhost.key" ]]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 825 \
        -keyout "$state/localhost.key" -out "$state/localhost.crt" \
        -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" 2>/dev/null
    echo "certificate: $state/localhost.crt"
fi

# 2. Trust it (root, or sudo when there is one).
trusted=/usr/local/share/ca-certificates/cysator-stub-localhost.crt
if ! cmp -s "$state/localhost.crt" "$trusted" 2>/dev/null; then
    as_root=()
    [[ "$(id -u)" -ne 0 ]] && as_root=(sudo)
    "${as_root[@]}" install -m 0644 "$state/localhost.crt" "$trusted"
    "${as_root[@]}" update-ca-certificates >/dev/null 2>&1
    echo "trusted: $trusted"
fi

# 3. The program's settings (its app-data folder is $XDG_CONFIG_HOME, else ~/.config).
anon_key="$(sed -n 's/.*"anonKey"[[:space:]]*:[[:space:]]*"\([^"]*\)".*/\1/p' "$server/data/backend.json")"
config="${XDG_CONFIG_HOME:-$HOME/.config}"
write_client_json() { # folder, json
    local file="$config/$1/license/client.json"
    mkdir -p "$(dirname "$file")"
    if [[ -f "$file" && ! -f "$file.before-stubs" ]] && ! grep -q "\"supabaseUrl\":\"$origin\"" "$file"; then
        cp "$file" "$file.before-stubs"
    fi
    printf '%s\n' "$2" > "$file"
    echo "settings: $file"
}
write_client_json CallaTia "{\"schemaVersion\":1,\"supabaseUrl\":\"$origin\",\"anonKey\":\"$anon_key\"}"
write_client_json KosztownyTajski "{\"schemaVersion\":1,\"supabaseUrl\":\"$origin\",\"anonKey\":\"$anon_key\",\"publicDataUrl\":\"$origin\"}"

# 4. Build and start in the background, then wait until it answers over trusted HTTPS.
if running && curl -fsS -o /dev/null "$origin/robots.txt"; then
    echo "stand-in already running at $origin (pid $(cat "$pidfile"))"
    exit 0
fi
stop
dotnet build "$server/Server.csproj" -nologo -v q -o "$state/bin" >"$state/build.log" 2>&1 \
    || { cat "$state/build.log"; exit 1; }
# Detached (own session), so it outlives this shell; the server writes its own id to state/server.pid.
cd "$server"
STUB_PORT="$port" setsid nohup dotnet "$state/bin/Cysator.Stubs.Server.dll" >"$state/server.log" 2>&1 </dev/null &
cd - >/dev/null
for _ in $(seq 1 60); do
    if running && curl -fsS -o /dev/null "$origin/robots.txt" 2>/dev/null; then
        echo "stand-in running at $origin (pid $(cat "$pidfile"), log $state/server.log)"
        exit 0
    fi
    if grep -q "Hosting failed to start" "$state/server.log" 2>/dev/null; then
        echo "stand-in did not start:" >&2; grep -m3 -A2 "fail:" "$state/server.log" >&2; exit 1
    fi
    sleep 1
done
echo "stand-in did not answer at $origin within 60 s; log: $state/server.log" >&2
exit 1
