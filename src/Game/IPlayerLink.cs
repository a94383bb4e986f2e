using System;

namespace SoldeZo.Game;

/// <summary>
/// Where this machine's toolkit sends to the other players, and from where their messages come
/// back.
/// </summary>
public interface IPlayerLink
{
    /// <summary>Whose turn this machine is taking right now, by wire id; <c>null</c> otherwise.</summary>
    long? ActingFor { get; }

    /// <summary>Sends to the host. <c>false</c> when there is nobody to send to.</summary>
    bool SendToHost(string channel, byte[] body);

    /// <summary>Sends to one guest's toolkit, by character id. <c>false</c> when <paramref name="character"/> isn't there.</summary>
    bool SendTo(long character, string channel, byte[] body);

    /// <summary>Sends to every guest's toolkit.</summary>
    bool SendToEveryone(string channel, byte[] body);

    /// <summary>Runs <paramref name="run"/> as the player named by <paramref name="character"/>. <c>false</c> when that seat isn't there.</summary>
    bool RunFor(long character, Action run);

    /// <summary>An id on this side, as the host knows it.</summary>
    long? HostIdOf(long id);

    /// <summary>An id on the host's side, as this toolkit knows it.</summary>
    long? LocalIdOf(long hostId);
}
