#!/bin/sh
# Stand-in for the installer that the update feed names: it installs nothing and only reports
# that it ran, so the updater's download, checksum and run steps can be exercised.
echo "installer stand-in ran: $*"
exit 0
