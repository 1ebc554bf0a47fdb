/*
 * Runs the privileged service's named-pipe endpoint. RunAsync accepts connections in a loop and
 * hands each one to HandleClientAsync on its own task. Each connection is verified first, then
 * read as newline-delimited JSON requests: most are answered through HandleAsync, which calls the
 * TunnelManager, while "subscribe" registers the connection for status pushes.
 * TunnelManager.StatusChanged feeds Broadcast, which queues the status per subscriber, and
 * PumpAsync writes that queue to the pipe. Replies and pushes on one connection share a semaphore,
 * so their lines never interleave.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using CaldeTo.Core.Protect;

namespace CaldeTo.VpnService.Service;

/// <summary>
/// Extremo nombrado del ejecutable privilegiado. ACL: SYSTEM,
/// Administradores e interactivos locales; el cliente se verifica
/// en cada conexión.
/// Protocolo: NDJSON, un resultado por petición con su «id»,
/// pushes «event: status» al suscrito; bajada lenta = descarte del
/// suscriptor, no de la conexión.
/// </summary>
internal sealed class PipeServer
{
	/// <summary>
	/// With no verify delegate, each connection is checked by ClientVerifier.Verify on the pipe
	/// handle. The version falls back to the assembly version, or "?" when it has none. Broadcast
	/// is hooked here, so status changes are queued from construction on.
	/// </summary>
	public PipeServer(string pipeName, TunnelManager manager, Func<SafeHandleProvider, ClientVerifier.Result>? verify = null, bool restrictAcl = true, string? version = null)
	{
		_pipeName = pipeName;
		_manager = manager;
		_verify = verify ?? (p => ClientVerifier.Verify(p.Pipe.SafePipeHandle));
		_restrictAcl = restrictAcl;
		_version = version ?? (typeof(PipeServer).Assembly.GetName().Version?.ToString() ?? "?");
		_manager.StatusChanged += Broadcast;
	}

	/// <summary>
	/// Wraps the server stream so the verify delegate receives the connected pipe.
	/// </summary>
	internal readonly record struct SafeHandleProvider(NamedPipeServerStream Pipe);

	const int BufferSize = 65536;
	readonly string _pipeName;
	readonly TunnelManager _manager;
	readonly Func<SafeHandleProvider, ClientVerifier.Result> _verify;
	readonly bool _restrictAcl;
	readonly string _version;
	readonly ConcurrentDictionary<Guid, Subscriber> _subscribers = new();
	/// <summary>
	/// Pipe and WriteGate belong to the connection; request replies use the same gate.
	/// </summary>
	sealed record Subscriber(NamedPipeServerStream Pipe, SemaphoreSlim WriteGate)
	{
		/// <summary>
		/// Capacity 32 with DropOldest: when a slow client lets 32 statuses pile up, the oldest is
		/// discarded and TryWrite still succeeds, so Broadcast never blocks. SingleReader matches
		/// the one PumpAsync per subscriber.
		/// </summary>
		public Channel<VpnStatus> Queue { get; } = Channel.CreateBounded<VpnStatus>(new BoundedChannelOptions(32)
		{
			FullMode = BoundedChannelFullMode.DropOldest,
			SingleReader = true
		});
	}

	/// <summary>
	/// ACL del extremo: denegación de red primero; SYSTEM y
	/// administradores, control total; interactivos, rw+atributos. El
	/// cliente se comprueba además por cada conexión.
	/// </summary>
	public static PipeSecurity Security()
	{
		var security = new PipeSecurity();
		// For any token carrying the network SID, this deny entry overrides the allows below, so
		// remote callers are refused even if they are administrators.
		security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
		security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
		security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
		// Interactive users get data and attribute access but no ChangePermissions or
		// CreatePipeInstance. They cannot alter the ACL or open their own server instance under
		// this name.
		security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, AccessControlType.Allow));
		return security;
	}

	/// <summary>
	/// Acepta hasta el cierre del servicio.
	/// </summary>
	public async Task RunAsync(CancellationToken ct)
	{
		var first = true;
		while (!ct.IsCancellationRequested)
		{
			// A new instance is created per accepted client. Only the first asks for
			// FirstPipeInstance, because later ones would collide with the instance this server
			// already created.
			var pipe = Create(first);
			first = false;
			try
			{
				await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
			}
			catch
			{
				// The pipe was not handed off, so it is disposed here. Cancellation therefore ends
				// RunAsync with OperationCanceledException.
				await pipe.DisposeAsync().ConfigureAwait(false);
				throw;
			}
			// The handler runs detached and owns the pipe from here on. The loop immediately
			// creates the next instance for the next client.
			_ = Task.Run(() => HandleClientAsync(pipe, ct), CancellationToken.None);
		}
	}

	/// <summary>
	/// Crea una instancia asíncrona del extremo; con ACL restringida,
	/// mediante NamedPipeServerStreamAcl y el descriptor de Security().
	/// Solo la primera instancia lleva FirstPipeInstance.
	/// </summary>
	NamedPipeServerStream Create(bool first)
	{
		var options = PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : 0);
		// Without the restricted ACL, the pipe gets the default security descriptor.
		if (!_restrictAcl) return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, options, BufferSize, BufferSize);
		return NamedPipeServerStreamAcl.Create(
			_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
			PipeTransmissionMode.Byte, options, BufferSize, BufferSize, Security(),
			System.IO.HandleInheritability.None, 0);
	}

	async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
	{
		var id = Guid.NewGuid();
		var writeGate = new SemaphoreSlim(1, 1);
		try
		{
			// Verification happens before anything is read. A rejected client gets one
			// "unauthorized" message with no Id, and the connection closes.
			var verified = _verify(new SafeHandleProvider(pipe));
			if (!verified.Ok)
			{
				ServiceLog.Write($"conexión rechazada: {verified.Reason}");
				await SendAsync(pipe, writeGate, new() { Ok = false, ErrorCode = "unauthorized", Error = "Cliente no admitido" }, ct).ConfigureAwait(false);
				return;
			}
			var reader = new VpnLineReader(pipe, BufferSize);
			while (!ct.IsCancellationRequested)
			{
				byte[]? line;
				// An InvalidDataException from the reader gets one bad_request reply and then ends
				// the connection, instead of skipping the line.
				try { line = await reader.ReadLineAsync(ct).ConfigureAwait(false); }
				catch (InvalidDataException)
				{
					await SendAsync(pipe, writeGate, new() { Ok = false, ErrorCode = "bad_request", Error = "Mensaje demasiado largo" }, ct).ConfigureAwait(false);
					return;
				}
				// Null means the client closed its end.
				if (line is null) return;
                VpnRequest? request;
                // The finally clears the raw bytes whether or not decoding succeeds, since the
                // line may hold a connection's configuration.
                try { request = VpnJson.Decode<VpnRequest>(line); }
                catch (JsonException) { request = null; }
                finally { Array.Clear(line); }
				// Both malformed JSON and a JSON null land here. The client gets an error but the
				// connection stays open.
				if (request is null)
				{
					await SendAsync(pipe, writeGate, new() { Ok = false, ErrorCode = "bad_request", Error = "JSON no válido" }, ct).ConfigureAwait(false);
					continue;
				}
				// El registro se hace aquí, en el lector: si el cliente
				// envía status justo tras suscribirse, la instantánea y
				// los pushes no pueden adelantarse el uno al otro.
				if (request.Op == "subscribe")
				{
					// A repeated subscribe on the same connection is ignored, so each connection
					// has at most one pump.
					if (!_subscribers.ContainsKey(id))
					{
						var subscriber = new Subscriber(pipe, writeGate);
						_subscribers[id] = subscriber;
						// Instantánea inmediata: la GUI puede haberse abierto
						// después de una recuperación y necesita un estado
						// antes del primer cambio.
						subscriber.Queue.Writer.TryWrite(_manager.GetStatus());
						_ = Task.Run(() => PumpAsync(id, subscriber, ct), CancellationToken.None);
					}
					continue;
				}
                // Requests on one connection are handled one at a time, so a slow connect delays
                // further reads. Pushes keep flowing through the pump.
                var message = await HandleAsync(request, ct).ConfigureAwait(false);
                // La configuración de la orden ya no se usa:
                // el recolector la libera.
                request.Config = null;
                await SendAsync(pipe, writeGate, message, ct).ConfigureAwait(false);
                line = null;
                request = null;
			}
		}
		catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
		{ }
		catch (Exception ex) { ServiceLog.Write($"error en una conexión: {ex.Message}"); }
		finally
		{
			// Completing the queue ends this connection's pump. The pump may already have removed
			// the entry, and then TryRemove returns false.
			if (_subscribers.TryRemove(id, out var gone)) gone.Queue.Writer.TryComplete();
			await pipe.DisposeAsync().ConfigureAwait(false);
		}
	}

	internal async Task<VpnMessage> HandleAsync(VpnRequest request, CancellationToken ct)
	{
		try
		{
			// Every reply echoes request.Id so the client can match it to its request. "stats" is
			// the only op that passes true to GetStatus.
			return request.Op switch
			{
				"hello" => new() { Id = request.Id, Ok = true, Version = _version, Protocol = VpnPipe.ProtocolVersion, Status = _manager.GetStatus() },
				"status" => new() { Id = request.Id, Ok = true, Status = _manager.GetStatus() },
				"stats" => new() { Id = request.Id, Ok = true, Status = _manager.GetStatus(true) },
				"connect" => new() { Id = request.Id, Ok = true, Status = await _manager.ConnectAsync(request.Config, ct).ConfigureAwait(false) },
				"disconnect" => new() { Id = request.Id, Ok = true, Status = await _manager.DisconnectAsync(forget: false).ConfigureAwait(false) },
				"remove" => new() { Id = request.Id, Ok = true, Status = await _manager.DisconnectAsync(forget: true).ConfigureAwait(false) },
				_ => new() { Id = request.Id, Ok = false, ErrorCode = "bad_request", Error = $"Orden desconocida: {request.Op}" }
			};
		}
		catch (TunnelException ex)
		{
			// The tunnel's own error code is forwarded together with the current status, so the
			// client can resynchronise after a failed operation.
			return new() { Id = request.Id, Ok = false, ErrorCode = ex.Code, Error = ex.Message, Status = _manager.GetStatus() };
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			ServiceLog.Write($"error en «{request.Op}»: {ex.Message}");
			return new() { Id = request.Id, Ok = false, ErrorCode = "internal", Error = ex.Message, Status = _manager.GetStatus() };
		}
	}

	void Broadcast(VpnStatus status)
	{
		// After a queue is completed, TryWrite returns false, so a subscriber that is being
		// removed is skipped without error.
		foreach (var s in _subscribers.Values) s.Queue.Writer.TryWrite(status);
	}

	async Task PumpAsync(Guid id, Subscriber subscriber, CancellationToken ct)
	{
        try
        {
            await foreach (var status in subscriber.Queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Each push gets its own 5-second limit, linked to the service token. A client
                // that stops reading makes the write time out; the catch then drops the
                // subscription while the connection keeps serving requests.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                await SendAsync(subscriber.Pipe, subscriber.WriteGate, new() { Event = "status", Ok = true, Status = status }, timeout.Token).ConfigureAwait(false);
            }
        }
        catch { }
        finally
        {
            // Only the subscription is removed here. The pipe stays open and is disposed by
            // HandleClientAsync.
            _subscribers.TryRemove(id, out _);
            subscriber.Queue.Writer.TryComplete();
        }
	}

	static async Task SendAsync(Stream pipe, SemaphoreSlim gate, VpnMessage message, CancellationToken ct)
	{
		// If the wait is cancelled, the gate was never taken, so nothing is released.
		await gate.WaitAsync(ct).ConfigureAwait(false);
		try { await VpnJson.WriteLineAsync(pipe, message, ct).ConfigureAwait(false); }
		finally { gate.Release(); }
	}
}
