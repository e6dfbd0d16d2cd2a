using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace PelriVan;

/// <summary>
/// An XBee 3 module over Bluetooth LE (Digi's XBee API service): unescaped API frames are written
/// to the API Request characteristic in 20-byte pieces and arrive as indications on API Response.
/// Connecting unlocks the API with the password (0x2C/0xAC, SRP-6a with the 1024-bit RFC 5054
/// group, SHA-256 and the user "apiservice"); from then on all frame bytes are AES-256-CTR
/// encrypted with the session key. Events are raised on the main thread.
/// </summary>
public class XBeeBLE
{
    public enum ConnectionState { Idle, Scanning, Connecting, LoadingCandidates, Unlocking, Connected }

    private static readonly Guid ApiServiceUuid = new("53da53b9-0447-425a-b9ea-9837505eb59a");
    private static readonly Guid ApiRequestUuid = new("7dddca00-3e05-4651-9254-44074792c590");
    private static readonly Guid ApiResponseUuid = new("f9279ee9-2cd0-410c-81cc-adf11e4e5aea");
    /// <summary>
    /// The default ATT MTU (23) less the 3-byte write header.
    /// </summary>
    private const int ChunkSize = 20;
    private static readonly BigInteger N = BigInteger.Parse(
        "00EEAF0AB9ADB38DD69C33F80AFA8FC5E86072618775FF3C0B9EA2314C9C256576D674DF7496EA81D3383B4813" +
        "D692C6E0E0D5D8E250B98BE48E495C1D6089DAD15DC7D7B46154D6B6CE8EF4AD69B15D4982559B297BCF1885C5" +
        "29F566660E57EC68EDBC3C05726CC02FD4CBF4976EAA9AFD5138FE8376435B9FC61D2FC0EB06E3",
        System.Globalization.NumberStyles.HexNumber);
    private static readonly BigInteger G = 2;
    private const string SrpUser = "apiservice";

    public event EventHandler<IDevice>? DeviceDiscovered;
    public event EventHandler<ConnectionState>? StateChanged;
    public event EventHandler<XBeeFrame>? FrameReceived;
    public event EventHandler<string>? Log;

    public ConnectionState State { get; private set; } = ConnectionState.Idle;
    public bool IsReady => State == ConnectionState.Connected;

    private readonly IAdapter adapter = CrossBluetoothLE.Current.Adapter;
    private XBeeFrameParser parser = new();
    private IDevice? device;
    private ICharacteristic? request;
    private ICharacteristic? response;
    private TaskCompletionSource<XBeeFrame>? unlockReply;
    private AesCtr? encryptor;
    private AesCtr? decryptor;

    /// <summary>
    /// Completes when the scan times out or is stopped.
    /// </summary>
    public async Task StartScanAsync()
    {
        if (CrossBluetoothLE.Current.State != BluetoothState.On)
        {
            Report("Bluetooth is off or unavailable");
            return;
        }
        adapter.DeviceDiscovered -= OnDeviceDiscovered;
        adapter.DeviceDiscovered += OnDeviceDiscovered;
        SetState(ConnectionState.Scanning);
        try
        {
            await adapter.StartScanningForDevicesAsync();
        }
        finally
        {
            adapter.DeviceDiscovered -= OnDeviceDiscovered;
            if (State == ConnectionState.Scanning) SetState(ConnectionState.Idle);
        }
    }

    public Task StopScanAsync() => adapter.StopScanningForDevicesAsync();

    /// <summary>
    /// Connects, finds the API characteristics and unlocks the API; a failure is reported through
    /// Log and leaves the module disconnected.
    /// </summary>
    public async Task ConnectAsync(IDevice target, string password)
    {
        try
        {
            SetState(ConnectionState.Connecting);
            Report("Connecting to " + target.Name + "...");
            await adapter.ConnectToDeviceAsync(target);
            device = target;
            SetState(ConnectionState.LoadingCandidates);
            IService service = (await target.GetServicesAsync()).FirstOrDefault(s => s.Id == ApiServiceUuid)
                ?? throw new Exception("XBee API service not found");
            var characteristics = await service.GetCharacteristicsAsync();
            request = characteristics.First(c => c.Id == ApiRequestUuid);
            response = characteristics.First(c => c.Id == ApiResponseUuid);
            parser = new XBeeFrameParser();
            response.ValueUpdated += OnResponse;
            await response.StartUpdatesAsync();
            SetState(ConnectionState.Unlocking);
            await UnlockAsync(password);
            SetState(ConnectionState.Connected);
            Report("Connected and unlocked");
        }
        catch (Exception e)
        {
            Report("Connect failed: " + e.Message);
            await DisconnectAsync();
        }
    }

    public async Task DisconnectAsync()
    {
        IDevice? d = device;
        ICharacteristic? r = response;
        device = null;
        request = response = null;
        encryptor = decryptor = null;
        unlockReply?.TrySetCanceled();
        if (r != null)
        {
            r.ValueUpdated -= OnResponse;
            try { await r.StopUpdatesAsync(); } catch { }
        }
        if (d != null)
        {
            await adapter.DisconnectDeviceAsync(d);
            Report("Disconnected");
        }
        SetState(ConnectionState.Idle);
    }

    /// <summary>
    /// Wraps frame data (type + payload) in the API envelope and writes it.
    /// </summary>
    public async Task SendFrameAsync(byte[] frameData)
    {
        ICharacteristic c = request ?? throw new InvalidOperationException("Not connected");
        byte[] bytes = XBeeApiFrame.Build(frameData);
        encryptor?.Transform(bytes);
        for (int i = 0; i < bytes.Length; i += ChunkSize)
            await c.WriteAsync(bytes[i..Math.Min(i + ChunkSize, bytes.Length)]);
    }

    /// <summary>
    /// SRP-6a client: step 1 sends A, step 2 brings the salt and B, step 3 sends the proof M1,
    /// step 4 brings the module's proof M2 and the module's TX and RX nonces.
    /// </summary>
    private async Task UnlockAsync(string password)
    {
        BigInteger a, A;
        do
        {
            a = Int(RandomNumberGenerator.GetBytes(32));
            A = BigInteger.ModPow(G, a, N);
        } while (Bytes(A).Length != 128);
        byte[] reply = (await UnlockStep(1, Bytes(A))).Data;
        byte[] salt = reply[2..6];
        BigInteger B = Int(reply.AsSpan(6));
        if (B % N == 0) throw new Exception("Unlock failed (bad B)");

        BigInteger k = Int(H(Bytes(N), Pad(G)));
        BigInteger u = Int(H(Bytes(A), Pad(B)));
        BigInteger x = Int(H(salt, H(Encoding.UTF8.GetBytes(SrpUser + ":" + password))));
        BigInteger baseValue = ((B - k * BigInteger.ModPow(G, x, N)) % N + N) % N;
        byte[] K = H(Bytes(BigInteger.ModPow(baseValue, a + u * x, N)));
        byte[] hN = H(Bytes(N)), hG = H(Bytes(G));
        for (int i = 0; i < hN.Length; i++) hN[i] ^= hG[i];
        byte[] M1 = H(hN, H(Encoding.UTF8.GetBytes(SrpUser)), salt, Bytes(A), Bytes(B), K);

        reply = (await UnlockStep(3, M1)).Data;
        if (!reply.AsSpan(2, 32).SequenceEqual(H(Bytes(A), M1, K)))
            throw new Exception("Unlock failed (the module's proof does not match)");
        // The module encrypts with its TX nonce and decrypts with its RX nonce.
        decryptor = new AesCtr(K, reply[34..46]);
        encryptor = new AesCtr(K, reply[46..58]);
    }

    private async Task<XBeeFrame> UnlockStep(byte step, byte[] payload)
    {
        unlockReply = new TaskCompletionSource<XBeeFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        await SendFrameAsync([XBeeApiFrame.TypeBleUnlockRequest, step, .. payload]);
        XBeeFrame reply = await unlockReply.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Steps 0x80 and above are the module's error codes.
        if (reply.Data.Length < 2 || reply.Data[1] != step + 1)
            throw new Exception($"Unlock failed (step 0x{(reply.Data.Length > 1 ? reply.Data[1] : 0):X2}), check the password");
        return reply;
    }

    private void OnResponse(object? sender, CharacteristicUpdatedEventArgs e)
    {
        byte[] data = (byte[])e.Characteristic.Value.Clone();
        decryptor?.Transform(data);
        foreach (XBeeFrame frame in parser.Append(data, data.Length))
        {
            if (frame.FrameType == XBeeApiFrame.TypeBleUnlockResponse && unlockReply != null)
                unlockReply.TrySetResult(frame);
            else
                Raise(() => FrameReceived?.Invoke(this, frame));
        }
    }

    private void OnDeviceDiscovered(object? sender, DeviceEventArgs e) =>
        Raise(() => DeviceDiscovered?.Invoke(this, e.Device));

    private void Report(string message) => Raise(() => Log?.Invoke(this, message));

    private void SetState(ConnectionState state)
    {
        if (State == state) return;
        State = state;
        Raise(() => StateChanged?.Invoke(this, state));
    }

    private static void Raise(Action action) => MainThread.BeginInvokeOnMainThread(action);

    private static byte[] H(params byte[][] parts) => SHA256.HashData(parts.SelectMany(p => p).ToArray());

    private static byte[] Bytes(BigInteger v) => v.ToByteArray(isUnsigned: true, isBigEndian: true);

    private static BigInteger Int(ReadOnlySpan<byte> b) => new(b, isUnsigned: true, isBigEndian: true);

    /// <summary>
    /// Left-pads to the 128-byte length of N.
    /// </summary>
    private static byte[] Pad(BigInteger v)
    {
        byte[] b = Bytes(v), padded = new byte[128];
        b.CopyTo(padded, 128 - b.Length);
        return padded;
    }

    /// <summary>
    /// AES-CTR key stream over a 16-byte counter block: the 12-byte nonce and a 32-bit counter
    /// starting at 1.
    /// </summary>
    private sealed class AesCtr
    {
        private readonly Aes aes = Aes.Create();
        private readonly byte[] counter;
        private byte[] keyStream = [];
        private int used;

        public AesCtr(byte[] key, byte[] nonce)
        {
            aes.Key = key;
            counter = [.. nonce, 0, 0, 0, 1];
        }

        public void Transform(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (used == keyStream.Length)
                {
                    keyStream = aes.EncryptEcb(counter, PaddingMode.None);
                    used = 0;
                    for (int j = counter.Length - 1; j >= 0 && ++counter[j] == 0; j--) ;
                }
                data[i] ^= keyStream[used++];
            }
        }
    }
}
