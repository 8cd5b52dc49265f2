// The two parts build as one assembly and use each other's classes.
global using App;
global using Dialogs;
