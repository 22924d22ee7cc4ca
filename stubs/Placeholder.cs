namespace MaterialDesignThemes.Wpf { }
namespace HandyControl.Controls { }
