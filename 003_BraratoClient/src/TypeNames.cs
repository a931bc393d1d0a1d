// The Control enums under their short names, for the classes that are not Controls themselves.
global using SizeFlags = Godot.Control.SizeFlags;
global using MouseFilterEnum = Godot.Control.MouseFilterEnum;
global using FocusModeEnum = Godot.Control.FocusModeEnum;
