using Google.Apis.Requests;
using Google.Apis.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace GoogleLib.Service
{
	/// <summary>
	/// Queues requests and runs them with one callback per item, in the shape of the served
	/// BatchRequest: (content, error, index within this batch, response). Each request runs on its
	/// own, so one failure fails only its item: the error and its status reach the callback and the
	/// rest go on. A response with no body (a delete) gives null content and 204.
	/// </summary>
	public class BatchRequest2
	{
		private readonly IClientService _service;
		private readonly List<Action<int>> _queue = new List<Action<int>>();

		public BatchRequest2(IClientService service)
		{
			_service = service;
		}

		public void Queue<TResponse>(IClientServiceRequest request, BatchRequest.OnResponse<TResponse> callback) where TResponse : class
		{
			_queue.Add(index =>
			{
				TResponse content = null;
				RequestError error = null;
				var status = System.Net.HttpStatusCode.OK;
				try
				{
					string body;
					using (var reader = new StreamReader(request.ExecuteAsStream()))
						body = reader.ReadToEnd();
					if (string.IsNullOrEmpty(body))
						status = System.Net.HttpStatusCode.NoContent;
					else
						content = _service.Serializer.Deserialize<TResponse>(body);
				}
				catch (Google.GoogleApiException e)
				{
					status = e.HttpStatusCode;
					error = e.Error ?? new RequestError { Code = (int)e.HttpStatusCode, Message = e.Message };
				}
				callback(content, error, index, new HttpResponseMessage(status));
			});
		}

		public Task ExecuteAsync()
		{
			return Task.Run(() =>
			{
				for (int i = 0; i < _queue.Count; i++)
					_queue[i](i);
				_queue.Clear();
			});
		}
	}
}
