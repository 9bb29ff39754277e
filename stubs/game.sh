#!/bin/sh
# Stand-in for the game, which these machines lack: a window titled "Star Citizen" at the screen's
# origin showing a HUD picture (by default hud.png beside this script). Needs ImageMagick.
exec display -title "Star Citizen" -geometry +0+0 "${1:-$(dirname "$0")/hud.png}"
