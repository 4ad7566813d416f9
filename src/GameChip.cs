/*
 * Holds one game filter chip: the game key, its display name, a clip count and a fixed label such
 * as "Name  5" that the constructor builds once.
 */
namespace Telsavia.App;

public sealed class GameChip
{
    public GameChip(string game, string name, int count)
    {
        Game = game;
        Name = name;
        Count = count;
        Label = $"{name}  {count}";
    }

    public string Game { get; }
    public string Name { get; }
    public int Count { get; }
    public string Label { get; }
    public bool IsSelected { get; set; }
}
