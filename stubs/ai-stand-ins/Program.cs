// Starts the assistant's stand-ins and prints the settings that point Prinotor at them. Arguments: the models the
// Ollama stand-in already holds (none: the setup's download can be tried). Stops on Enter or Ctrl+C.
using Prinotor.Stubs;

using var ollama = new OllamaServer(args);
using var openAi = new OpenAiApi();
using var anthropic = new AnthropicApi();
Console.WriteLine($"--Prinotor:OllamaEndpoint={ollama.Url} --Prinotor:OpenAiEndpoint={openAi.Url}/v1 --Prinotor:AnthropicEndpoint={anthropic.Url}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await Task.WhenAny(stop.Task, Task.Run(Console.ReadLine));
