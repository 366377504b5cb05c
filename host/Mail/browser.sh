#!/bin/sh
# The person at the browser, for the interactive sign-in: xdg-open runs this (set as BROWSER) with
# the authorization URL. It opens the URL at the sign-in stand-in (through its proxy, trusting its
# certificate), which signs the test account in and redirects to the loopback redirect URI, and
# follows that redirect to the receiver waiting there for the code.
exec curl -sS -L -o /dev/null --proxy "http://$MAIL_SIGN_IN_PROXY" --noproxy 127.0.0.1,localhost --cacert "$MAIL_SIGN_IN_CERTIFICATE" "$1"
