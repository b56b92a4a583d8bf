namespace Oblatix.ManicTime.Server.RequestThrottling
{
	/// <summary>
	/// Lets requests into one rule while its counts allow, and keeps the rest waiting in order
	/// while the rule's queue has room; a null MaxQueueLength leaves the queue unbounded.
	/// </summary>
	public class ThrottledRuleQueue
	{
		private static readonly ThrottlingRuleFilter[] AllRequests = { ThrottlingRuleFilter.AllRequests };

		private readonly ThrottledRuleRequestCount _count;
		private readonly LinkedList<(ThrottlingRequestInfo Request, TaskCompletionSource Entered)> _waiting = new();

		public ThrottledRuleQueue(ThrottlingRule rule)
		{
			_count = new ThrottledRuleRequestCount(rule);
		}

		public static ThrottlingRuleFilter[] GetFilters(ThrottlingRule rule) => rule.Filters ?? AllRequests;

		public bool Matches(ThrottlingRequestInfo request) =>
			GetFilters(_count.Rule).Any(filter =>
				(filter.Type is null || filter.Type == request.Type) &&
				(filter.Method is null || filter.Method.Equals(request.Method, StringComparison.OrdinalIgnoreCase)) &&
				(filter.Path is null || request.Path.StartsWith(filter.Path, StringComparison.OrdinalIgnoreCase)));

		/// <summary>
		/// False when the request can neither run nor wait; otherwise it returns once the request
		/// is counted, and Leave must follow.
		/// </summary>
		public async Task<bool> EnterAsync(ThrottlingRequestInfo request, CancellationToken cancellationToken)
		{
			LinkedListNode<(ThrottlingRequestInfo Request, TaskCompletionSource Entered)> node;
			lock (_count)
			{
				if (_count.CanAdd(request))
				{
					_count.Add(request);
					return true;
				}

				if (_waiting.Count >= (_count.Rule.MaxQueueLength ?? int.MaxValue))
				{
					return false;
				}

				node = _waiting.AddLast((request, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)));
			}

			using (cancellationToken.Register(() =>
			{
				lock (_count)
				{
					if (node.List != null)
					{
						_waiting.Remove(node);
						node.Value.Entered.TrySetCanceled();
					}
				}
			}))
			{
				await node.Value.Entered.Task.ConfigureAwait(false);
			}

			return true;
		}

		/// <summary>
		/// Uncounts the request and lets in, in order, the waiting requests that now fit.
		/// </summary>
		public void Leave(ThrottlingRequestInfo request)
		{
			lock (_count)
			{
				_count.Remove(request);
				for (var node = _waiting.First; node != null;)
				{
					var next = node.Next;
					if (_count.CanAdd(node.Value.Request))
					{
						_count.Add(node.Value.Request);
						_waiting.Remove(node);
						node.Value.Entered.TrySetResult();
					}

					node = next;
				}
			}
		}
	}
}
