namespace Prinotor.Premium.Tools;

/// <summary>How a collage lays out its photos. Mosaic is rows that follow each photo's shape; Grid is equal
/// cells; Hero is the first photo big with the rest beside it; Columns is a pinboard of columns.</summary>
public enum CollageLayout { Mosaic, Grid, Hero, Columns }
