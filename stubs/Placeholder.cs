namespace MonoTorrent.Client { }
namespace MaterialDesignThemes.Wpf { }
namespace HandyControl.Controls { }
