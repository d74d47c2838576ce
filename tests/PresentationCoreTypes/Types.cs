namespace System.Windows.Media;

public struct Color { }
