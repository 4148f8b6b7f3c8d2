/*
 * Immutable value record holding host endpoint, ports, subnet and DNS entries.
 */
using System.ComponentModel; using CommunityToolkit.Mvvm.ComponentModel; namespace SolvaDor.Host.App;
public sealed record HostConfigView(string EndpointHost,int ListenPort,int ControlPort,string Subnet,IReadOnlyList<string> Dns);
