#!/bin/sh
# STAND-IN for the user's web browser in runs under Xvfb, where no browser exists: xdg-open calls it
# (BROWSER=this script) with the portal's sign-in address, and it signs in as the user named in
# PORTAL_EMAIL / PORTAL_PASSWORD (or presses Cancel when PORTAL_CANCEL=1), following the portal's
# redirect back to the app the way a browser would.
url="$1"
case "$url" in
  */signin\?*) ;;
  *) curl -s "$url" > /dev/null; exit 0 ;;
esac
query="${url#*\?}"
base="${url%%/signin*}"
redirect=$(printf '%s' "$query" | sed -n 's/.*redirect_uri=\([^&]*\).*/\1/p')
state=$(printf '%s' "$query" | sed -n 's/.*state=\([^&]*\).*/\1/p')
extra=""
[ "$PORTAL_CANCEL" = "1" ] && extra="&cancel=1"
curl -s -L -o /dev/null --data "redirect_uri=$redirect&state=$state&email=${PORTAL_EMAIL:-demo@ixlezo.local}&password=${PORTAL_PASSWORD:-demo}$extra" "$base/signin"
