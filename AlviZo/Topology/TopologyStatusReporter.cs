using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using AlviZo.Nodes;
using AlviZo.Online;

namespace AlviZo.Topology
{
	/// <summary>
	/// A module that could not be reached during a topology discovery pass.
	/// </summary>
	public sealed class TopologyFailure
	{
		/// <summary>Serial number of the gateway the failure was found under.</summary>
		public uint GatewaySerial { get; }

		/// <summary>Step that failed.</summary>
		public string Step { get; }

		/// <summary>IP and serial number of the unreachable module.</summary>
		public string Module { get; }

		/// <summary>Reason reported for the failure.</summary>
		public string Reason { get; }

		/// <summary>
		/// How many times this exact gateway/step/module failure was reported.
		/// </summary>
		public int Count { get; internal set; } = 1;

		internal TopologyFailure(uint gatewaySerial, string step, string module, string reason)
		{
			GatewaySerial = gatewaySerial;
			Step = step;
			Module = module;
			Reason = reason;
		}
	}

	/// <summary>
	/// Caller supplied state/failure reporter for the topology discovery.
	/// Passes activity texts to the caller and collects the modules that
	/// could not be reached, together with the gateway they were found under.
	/// </summary>
	public sealed class TopologyStatusReporter
	{
		/// <summary>
		/// Optional; Step does nothing when no callback was given.
		/// </summary>
		readonly Action<string> _onStep;
		readonly List<TopologyFailure> _failures = new List<TopologyFailure>();

		/// <param name="onStep">
		/// Receives the activity text, already formatted, e.g.
		/// "Setting parameters... 203.0.113.20 (SN4069)".
		/// </param>
		public TopologyStatusReporter(Action<string> onStep = null)
		{
			_onStep = onStep;
		}

		/// <summary>True once the discovery was cancelled.</summary>
		public bool WasCancelled { get; private set; }

		/// <summary>
		/// Modules the discovery could not reach, with how many times each
		/// repeated. Empty when everything answered.
		/// </summary>
		public IReadOnlyList<TopologyFailure> Failures
		{
			get
			{
				// Returns a copy so callers can enumerate while Fail keeps adding from other
				// threads.
				lock (_failures)
					return _failures.ToList();
			}
		}

		// ------------------------------------------------------------------
		// Called from the library
		// ------------------------------------------------------------------

		internal void Step(string text)
		{
			if (_onStep == null)
				return;

			// A throwing caller callback must not stop the discovery, so its exceptions are
			// swallowed.
			try { _onStep(text); }
			catch { }
		}

		/// <summary>
		/// Records a module that did not answer. An identical
		/// gateway/step/module failure does not get a second entry - only its
		/// count goes up.
		/// </summary>
		internal void Fail(uint gatewaySerial, string step, string module, string reason)
		{
			lock (_failures)
			{
				// Reason is not part of the key: a repeat with another reason only raises the
				// count and keeps the first reason.
				var existing = _failures.FirstOrDefault(f =>
					f.GatewaySerial == gatewaySerial && f.Step == step && f.Module == module);

				if (existing != null)
				{
					existing.Count++;
					return;
				}

				_failures.Add(new TopologyFailure(gatewaySerial, step, module, reason));
			}
		}

		internal void MarkCancelled()
		{
			WasCancelled = true;
		}
	}

	/// <summary>
	/// Carries the <see cref="TopologyStatusReporter"/> of a discovery pass
	/// together with the serial number of the current gateway.
	///
	/// Kept in an AsyncLocal so it follows the work onto the threads that
	/// perform the requests.
	/// </summary>
	internal static class TopologyStatus
	{
		sealed class Scope
		{
			internal TopologyStatusReporter Reporter;
			internal uint GatewaySerial;
		}

		/// <summary>
		/// AsyncLocal flows to awaited and pooled work started after Begin; setting it inside that
		/// work does not change the value seen by the caller.
		/// </summary>
		static readonly AsyncLocal<Scope> _scope = new AsyncLocal<Scope>();

		internal static void Begin(TopologyStatusReporter reporter, ISNode gateway)
		{
			// A null reporter clears the scope, so all later Step/Fail calls become no-ops; a null
			// gateway gives serial 0.
			_scope.Value = reporter == null
				? null
				: new Scope { Reporter = reporter, GatewaySerial = gateway?.NodeSerialNumber ?? 0 };
		}

		internal static void End()
		{
			_scope.Value = null;
		}

		internal static void MarkCancelled()
		{
			_scope.Value?.Reporter.MarkCancelled();
		}

		/// <summary>
		/// Activity bound to the module the request is about:
		/// "Setting parameters... 127.0.0.1 (SN5090)".
		/// </summary>
		internal static void Step(string action, ISNode module)
		{
			Report(module == null ? (action + "...") : (action + "... " + Describe(module)));
		}

		/// <summary>An activity that is not bound to one module.</summary>
		internal static void Step(string text)
		{
			Report(text);
		}

		/// <summary>Another attempt at a module that did not answer the last one.</summary>
		internal static void Retry(string action, ISNode module, int attempt, int maxAttempts)
		{
			// attempt and maxAttempts are shown as given, e.g. 2 and 3 give "retry 2/3".
			Report(string.Format("{0}... {1} — retry {2}/{3}", action, Describe(module), attempt, maxAttempts));
		}

		/// <summary>
		/// Records a module that stayed unreachable.
		/// Remembered per gateway - no message to the caller.
		/// </summary>
		internal static void Fail(string action, ISNode module, string reason)
		{
			// Without an active scope the failure is dropped, not thrown.
			var scope = _scope.Value;
			if (scope == null)
				return;

			scope.Reporter.Fail(scope.GatewaySerial, action, Describe(module), reason);
		}

		/// <summary>
		/// Names a logical operation for display, e.g. "EnableTx" becomes
		/// "Enabling TX" and "DisableTx" becomes "Disabling TX".
		/// </summary>
		internal static string ActionOf(string operation)
		{
			switch (operation)
			{
				case "SetParam": return "Setting parameters";
				case "EnableTx": return "Enabling TX";
				case "DisableTx": return "Disabling TX";
				default: return operation;
			}
		}

		internal static string Describe(ISNode module)
		{
			// A null module gives an empty string, so Fail still records an entry with an empty
			// Module.
			return module == null ? string.Empty : string.Format("{0} (SN{1})", module.StrIPAddr, module.NodeSerialNumber);
		}

		static void Report(string text)
		{
			_scope.Value?.Reporter.Step(text);
		}
	}
}
