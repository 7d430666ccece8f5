/*
 * Defines the data shapes of a chat-completion exchange with a language model and the records kept
 * to audit it. The shapes cover the request body and the response with its choices, messages, tool
 * calls and token usage. Audit index and log entries store a session's transcription text along
 * with the full request and response. Separate result types carry command matching confidence and
 * corrected transcriptions. The lowercase and snake_case member names are what Newtonsoft.Json
 * uses as JSON keys under default settings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LLMTypes
{
	public class LLMAuditIndexEntry
	{
		public string index { get; set; }
		public string session_id { get; set; }
		public int text_size { get; set; }
	}

	public class LLMAuditLogEntry
	{
		public string auditLastMatch { get; set; }
		public string auditLastActions { get; set; }
		public string auditTranscription { get; set; }
		public string auditTranscriptionFixed { get; set; }

		/// <summary>
		/// The full request and response are kept so that an audit entry can replay the exchange.
		/// </summary>
		public ChatCompletionRequestBody requestBody { get; set; }

		public LLMChatCompletionResponse responseBody { get; set; }
	}

	public class ClosestCommandMatchResult
	{
		public string inputCommand { get; set; }
		public string closestMatch { get; set; }
		public float confidence { get; set; }
		public float isAQuestionConfidence { get; set; }
	}

	[Serializable]
	public class FixedTranscriptionResult
	{
		public string corrected_text;
		/// <summary>
		/// Set when the correction could not be read, in which case corrected_text should not be
		/// relied on.
		/// </summary>
		public bool couldNotParse;
	}

	public class ChatCompletionRequestBody
	{
		public string model { get; set; }
		/// <summary>
		/// A list of object allows plain messages and tool-reply messages with different fields to
		/// sit in one list.
		/// </summary>
		public List<object> messages { get; set; }  // Supports messages with tool replies
		public object tools { get; set; } = null;  // Flexible JSON structure
		public int max_tokens { get; set; }
		public double temperature { get; set; }
	}

	[Serializable]
	public class LLMChatCompletionResponse
	{
		public LLMChoice[] choices;
		public LLMUsage usage;
	}

	[Serializable]
	public class LLMChoice
	{
		public string finish_reason;
		public LLMMessage message;
	}

	[Serializable]
	public class LLMMessage
	{
		public string role;
		public string content;
		/// <summary>
		/// Holds the model's tool requests, if any, alongside or instead of text content.
		/// </summary>
		public List<LLMToolCall> tool_calls;
	}

	[Serializable]
	public class LLMToolCall
	{
		public string id;
		public LLMFunction function;
		public string type;
	}

	[Serializable]
	public class LLMFunction
	{
		/// <summary>
		/// Kept as a raw string, so any structure inside must be parsed separately from this
		/// object.
		/// </summary>
		public string arguments;
		public string name;
	}

	[Serializable]
	public class LLMUsage
	{
		public int prompt_tokens;
		public int completion_tokens;
		/// <summary>
		/// Holds the token counts reported for the request and the completion.
		/// </summary>
		public int total_tokens;
	}
}
