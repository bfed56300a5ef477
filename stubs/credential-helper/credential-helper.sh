#!/bin/sh
# Stand-in for the Windows credential helper that InstallerCli runs as
# resources/bin/docker-credential-wincred.exe beside the program (the build copies this file there
# off Windows). Entries are kept in the file $CREDENTIAL_STUB_STORE (default
# ~/.credential-stub-store), one "SERVER USER" line each. Handles "list" (a JSON object
# {server: user}) and "erase" (the server read from standard input).
store="${CREDENTIAL_STUB_STORE:-$HOME/.credential-stub-store}"
touch "$store" || exit 1

case "$1" in
  list)
    awk 'function q(s) { gsub(/\\/, "\\\\", s); gsub(/"/, "\\\"", s); return "\"" s "\"" }
         BEGIN { printf "{" } NF { printf "%s%s:%s", (n++ ? "," : ""), q($1), q($2) } END { print "}" }' "$store" ;;
  erase)
    server=$(cat)
    awk -v s="$server" '$1 == s { found = 1 } END { exit !found }' "$store" || {
      echo "credentials not found: $server" >&2
      exit 1
    }
    awk -v s="$server" '$1 != s' "$store" > "$store.tmp" && mv "$store.tmp" "$store" ;;
  *)
    echo "Unsupported command: $1" >&2
    exit 1 ;;
esac
