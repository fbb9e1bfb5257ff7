// Stand-in for the product's backend ("the Worker") and its email-preferences host, which cannot be
// had here. One in-memory service on one address serves the routes the program calls; every answer
// is computed from the requests it has seen. Sign-in hands out a session at once, billing stays
// unpaid until a test's own call pays, and there is no real calendar, mail or speech behind it.
//
// Run: dotnet run --project stubs/Worker --urls http://127.0.0.1:5077
// and point the program at it with DRAVEZO_WORKER_URL and DRAVEZO_EMAIL_PROXY_URL.
using IxvoLin.Stubs.Worker;

WorkerStandIn.Create(args).Run();
