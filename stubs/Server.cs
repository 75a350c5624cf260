// A stand-in for the game API's server side: the mod's start and the server's event bus.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public interface IServerPlayer : IPlayer { }

public delegate void PlayerDelegate(IServerPlayer byPlayer);

public interface IServerEventAPI
{
  event PlayerDelegate PlayerNowPlaying;
  long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
}

public interface ICoreServerAPI : ICoreAPI
{
  IServerEventAPI Event { get; }
}
