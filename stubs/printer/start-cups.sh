#!/bin/sh
# Stand-in printer (there is no printer here). Mono's System.Drawing.Printing needs a valid CUPS printer even for
# PrintDocument + PreviewPrintController (PageSettings.PaperSize throws InvalidPrinterException without one).
# This starts a private cupsd (as the current user, files in $CUPS_STUB_DIR, default /tmp/fsladder-cups) with one
# default queue "FSLadderStub" (A4/Letter, FSLadderStub.ppd: takes the application/postscript that Mono sends, with no
# filter) that throws the output away (file:///dev/null).
# Needs the packages cups-daemon and cups-client. Prints the shell lines to use it:
#   eval "$(stubs/printer/start-cups.sh)"   # sets CUPS_SERVER and CUPS_STUB_PID for the programs started after it
#   kill "$CUPS_STUB_PID"                    # stops it
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=${CUPS_STUB_DIR:-/tmp/fsladder-cups}
mkdir -p "$dir/spool/tmp" "$dir/cache"
cat > "$dir/cupsd.conf" <<EOC
Listen $dir/cups.sock
LogLevel warn
WebInterface No
DefaultAuthType None
<Location />
  Order allow,deny
  Allow all
</Location>
<Policy default>
  <Limit All>
    Order deny,allow
  </Limit>
</Policy>
EOC
cat > "$dir/cups-files.conf" <<EOC
ServerRoot $dir
RequestRoot $dir/spool
TempDir $dir/spool/tmp
StateDir $dir
CacheDir $dir/cache
AccessLog $dir/access_log
ErrorLog $dir/error_log
PageLog $dir/page_log
FileDevice Yes
Sandboxing Relaxed
EOC
CUPS_SERVER=$dir/cups.sock
export CUPS_SERVER
cupsd -f -c "$dir/cupsd.conf" -s "$dir/cups-files.conf" >/dev/null 2>&1 &
pid=$!
for _ in $(seq 1 50); do [ -S "$CUPS_SERVER" ] && break; sleep 0.1; done
lpadmin -p FSLadderStub -E -v file:///dev/null -P "$here/FSLadderStub.ppd" >/dev/null 2>&1
lpadmin -d FSLadderStub
echo "export CUPS_SERVER=$CUPS_SERVER"
echo "CUPS_STUB_PID=$pid"
