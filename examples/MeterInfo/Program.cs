/*
 * Opens a meter on the port given as the first argument, or /dev/ttyS1 by default. It uses the
 * protocol named by the optional second argument, matched case-insensitively, or Auto. It then
 * prints the meter's identity, clock, energy totals and relay state.
 */
using System;
using Syretec.Meter;
using Syretec.Meter.Protocols;

// Reads a meter's identity, clock, energy and relay state: MeterInfo <port> [Auto|MercuryHex|MercuryAscii|Spodes]
var port = args.Length > 0 ? args[0] : "/dev/ttyS1";
// A name that matches no ProtocolType makes Enum.Parse throw before any port is opened.
var protocol = args.Length > 1 ? Enum.Parse<ProtocolType>(args[1], true) : ProtocolType.Auto;

var settings = new MeterSettings { ContextIndex = Utils.GetContextIndex(port) };
using var meter = MeterFactory.GetMeter(port, settings, protocol);

var energy = meter.GetEnergy();
Console.WriteLine($"Protocol:         {meter.GetType().Name}");
Console.WriteLine($"Address:          {meter.Address}");
Console.WriteLine($"Serial number:    {meter.SerialNumber}");
Console.WriteLine($"Software version: {meter.SoftwareVersion}");
Console.WriteLine($"Clock:            {meter.GetDateTime():yyyy-MM-dd HH:mm:ss}");
Console.WriteLine($"Energy A+ / A-:   {energy.ActiveDirect:F3} / {energy.ActiveOpposite:F3}");
Console.WriteLine($"Energy R+ / R-:   {energy.ReactiveDirect:F3} / {energy.ReactiveOpposite:F3}");
// Any nonzero relay state prints as on.
Console.WriteLine($"Relay:            {(meter.GetRelayLoadState() != 0 ? "on" : "off")}");
