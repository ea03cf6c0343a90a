Stand-in for the game's data/arc.arc: the catalog, checked and never changed.
