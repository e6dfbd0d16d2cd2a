/*
 * Pairs a Bluetooth LE device with the text shown for it.
 */
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;

namespace PelriVan;

/// <summary>
/// As a record, two items are equal only when both Device and Display match.
/// </summary>
public sealed record BleDeviceItem(IDevice Device, string Display);
