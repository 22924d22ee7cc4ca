namespace MonoTorrent.Client { }
