namespace MartianMortars.Game;

/// <summary>The steps of the teaching on a first round, in order.</summary>
public enum CoachStep { Point, Aim, Release, Fire, Watch, Walk, Done }
