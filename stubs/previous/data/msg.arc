Stand-in for the game's data/msg.arc: plain text, not the game's messages.
001 อยู่ไหน
002 รอก่อน
