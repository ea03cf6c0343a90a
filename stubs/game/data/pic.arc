Stand-in for the game's data/pic.arc: plain text, not the game's pictures.
title: Latin logo
menu: Latin labels
