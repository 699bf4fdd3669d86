// Stand-in server: replaces the app's web service, the AI providers and the Deepgram socket for
// local runs and tests. Start it with the URLs to listen on, for example
//   dotnet run --project stubs/InterviewPractice.StandIn -- --urls "https://127.0.0.1:5443;http://127.0.0.1:5080"
InterviewPractice.StandIn.StandInServer.Build(args).Run();
