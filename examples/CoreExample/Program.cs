/*
 * Does a host's part for the core: loads the media (RSBOT_MEDIA), starts the core, connects to the
 * game server (RSBOT_GAME_HOST/RSBOT_GAME_PORT), logs in and prints what the core then knows: the
 * character, its fatigue, the item-mall products read from the media, the auto-buy refused for
 * want of the licence, and a manual mall purchase whose reply passes the mall hook; last, a licence
 * sign-in at RSBOT_AUTH_API (the local stand-in, http://127.0.0.1:5080/api, unless set) and the
 * bot's start, both refused.
 * Usage: CoreExample [username password character]
 */
using RSBot.Core;
using RSBot.Core.Components;
using RSBot.Core.Network;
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

Console.WriteLine("Item mall products:");
foreach (var product in VipRepairMall.Products)
    Console.WriteLine($"  {product.ItemCode}: {product.Name}, " + (product.Available ? $"{product.BundleSize} a package" : "unusable: " + product.Error));
var buy = VipRepairMall.Products.First(p => p.Available && VipRepairMall.CanBuy(p));
var armed = VipRepairMall.Arm(new Dictionary<string, int> { [buy.ItemCode] = 1 });
Console.WriteLine($"Auto-buy of {buy.Name}: {(armed ? "armed" : "refused")}; licence grants vip.mall: {BotAuthorization.HasCapability("vip.mall")}");

// A manual purchase, as the game client sends it: the hooks let it through while no auto-buy is in flight.
byte[] reply = null;
var answer = new AwaitCallback(p => { reply = p.GetBytes(); return AwaitCallbackResult.Success; }, 0xB034);
var request = new Packet(0x7034);
request.WriteBytes(VipRepairMall.PurchasePayload(buy));
PacketManager.SendPacket(request, PacketDestination.Server, answer);
answer.AwaitResponse();
Console.WriteLine(reply == null ? "Manual purchase: no reply"
    : reply[0] == 1 ? $"Manual purchase of {buy.Name}: reply {BitConverter.ToString(reply)} fills bag slot {reply[8]}"
    : $"Manual purchase of {buy.Name}: refused, {BitConverter.ToString(reply)}");
Thread.Sleep(200);
Console.WriteLine($"Gold: {player.Gold}");

Environment.SetEnvironmentVariable("RSBOT_AUTH_API", Kernel.AuthApiBase ?? "http://127.0.0.1:5080/api");
if (!BotAuthorization.Initialize(out var licenceError))
    Console.WriteLine("Licence setup: " + licenceError);
var signIn = await BotAuthorization.LoginAsync(login[0], login[1], remember: false);
Console.WriteLine(signIn.Success ? "Licence sign-in: signed in" : $"Licence sign-in refused ({signIn.FailureKind}): {signIn.Message}");
Console.WriteLine(Kernel.Bot.Start() ? "Bot started" : "Bot start refused: " + BotAuthorization.LastError);
return 0;
