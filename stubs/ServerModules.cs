// Stand-in for the server-side modules the chest library greets (global namespace): the server pack,
// which answers each hello with what it runs, and its Far Fetched module, also greeted on its own when
// the pack lacks it, which grants a player's game the chests within a distance. The host adds this to
// the hosting game; the ownership round (GameContainers.cs) counts a grant only within the near zones,
// where it puts the granted game first.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class ServerModules : MonoBehaviour
{
    public const string PackHello = "modprojects.serverpack.hello";
    public const string FarHello = "modprojects.farfetched.hello";
    private static readonly Dictionary<long, float> s_granted = new();
    public string m_description = "Server pack 1.0";
    public bool m_packRunsFarFetched = true;
    public float m_farFetchedLimit = 120f;
    private ZRoutedRpc m_registeredOn;

    // How far from its player a game was granted chests.
    public static float GrantedTo(long game) => s_granted.TryGetValue(game, out float granted) ? granted : 0f;

    private void Update()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || rpc == m_registeredOn || !ZNet.instance || !ZNet.instance.IsServer()) return;
        m_registeredOn = rpc;
        s_granted.Clear();
        rpc.Register<ZPackage>(PackHello, OnPackHello);
        rpc.Register<ZPackage>(FarHello, OnFarHello);
    }

    // Protocol, reply name, sender, then the said keys and values; answered with the modules run here.
    private void OnPackHello(long sender, ZPackage hello)
    {
        if (hello.ReadInt() < 1) return;
        string reply = hello.ReadString();
        hello.ReadString();
        Dictionary<string, string> says = new();
        for (int count = hello.ReadInt(); count > 0; count--) says[hello.ReadString()] = hello.ReadString();
        ZPackage answer = new();
        answer.Write(1);
        answer.Write(m_description);
        answer.Write(m_packRunsFarFetched ? 1 : 0);
        if (m_packRunsFarFetched)
        {
            says.TryGetValue("chests.reach", out string said);
            float.TryParse(said, NumberStyles.Float, CultureInfo.InvariantCulture, out float wanted);
            answer.Write("FarFetched");
            answer.Write("1.0");
            answer.Write(true);
            answer.Write(2);
            answer.Write("granted");
            answer.Write(Grant(sender, wanted).ToString("R", CultureInfo.InvariantCulture));
            answer.Write("reach");
            answer.Write(m_farFetchedLimit.ToString("R", CultureInfo.InvariantCulture));
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, reply, answer);
    }

    // Protocol, wanted reach, reply name; answered with whether it runs, the grant and its own limit.
    private void OnFarHello(long sender, ZPackage hello)
    {
        if (hello.ReadInt() < 1) return;
        float granted = Grant(sender, hello.ReadSingle());
        string reply = hello.ReadString();
        ZPackage answer = new();
        answer.Write(1);
        answer.Write(true);
        answer.Write(granted);
        answer.Write(m_farFetchedLimit);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, reply, answer);
    }

    private float Grant(long game, float wanted) => s_granted[game] = Mathf.Clamp(wanted, 0f, Math.Min(m_farFetchedLimit, 250f));
}
