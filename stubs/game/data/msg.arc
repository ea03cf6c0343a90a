Stand-in for the game's data/msg.arc: plain text, not the game's messages.
001 Where am I?
002 Wait for me.
