Stand-in for the game's data/pic.arc: plain text, not the game's pictures.
title: Thai logo (beta)
menu: Thai labels (beta)
