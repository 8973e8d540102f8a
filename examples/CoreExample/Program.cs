/*
 * Does a host's part for the core: loads the media (RSBOT_MEDIA), starts the core, connects to the
 * game server (RSBOT_GAME_HOST/RSBOT_GAME_PORT), logs in and prints what the core then knows.
 * Usage: CoreExample [username password character]
 */
using RSBot.Core;
using RSBot.Core.Network.Handler.Agent.Character;

var login = args.Length == 3 ? args : ["jalle", "secret", "Jalle"];
Kernel.Initialize();
Kernel.Connect();
AgentLogin.Send(login[0], login[1], login[2]);

for (var i = 0; i < 50 && !Game.Ready && AgentLogin.Refusal == null; i++)
    Thread.Sleep(100);
if (!Game.Ready)
{
    Console.WriteLine("Not in game: " + (AgentLogin.Refusal ?? "no answer"));
    return 1;
}

var player = Game.Player;
Console.WriteLine($"Character: {player.Name}, level {player.Level}, gold {player.Gold}, SP {player.SkillPoints}, HP {player.Health}/{player.MaximumHealth}, MP {player.Mana}/{player.MaximumMana}");
Console.WriteLine($"Bag: {string.Join(", ", player.Inventory.Select(i => $"{i.Slot}:{i.Record?.GetRealName()} x{i.Amount}"))}");
for (var i = 0; i < 3; i++)
{
    Thread.Sleep(1000);
    var fatigue = Game.Fatigue.GetSnapshot();
    Console.WriteLine($"Fatigue: {fatigue.State}, {fatigue.RemainingSeconds} s left, {fatigue.SecondsSpent} s spent, limits {fatigue.FullExpHours}/{fatigue.TotalRewardHours} h");
}
return 0;
