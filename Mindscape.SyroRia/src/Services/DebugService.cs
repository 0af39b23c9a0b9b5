/*
 * Serves HTTP requests on a given endpoint by dispatching each one to the first debug module that
 * claims its URL. The constructor instantiates the types in this assembly that implement
 * IDebugModule. Start stores the context, starts the listener and launches a loop thread that
 * hands each accepted request to the thread pool. Stop clears the running flag and stops the
 * listener, which unblocks the loop so it can exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Mindscape.SyroRia.Services.DebugModules;

namespace Mindscape.SyroRia.Services
{
  /// <summary>
  /// Experimental debugging service.
  /// </summary>
  public class DebugService : IDisposable
  {
    private readonly string _endpoint;
    private HttpListener _listener;
    private DebugContext _context;
    private bool _running;
    private readonly List<IDebugModule> _modules = new List<IDebugModule>();

    /// <summary>
    /// Creates a new debug service.
    /// </summary>
    /// <param name="endpoint">Endpoint to listen for debug requests on.</param>
    public DebugService(string endpoint)
    {
      _endpoint = endpoint;
      foreach (var type in this.GetType().Assembly.GetTypes())
      {
        // Modules are added in GetTypes order, and HandleRequest uses that order as priority.
        if (type.GetInterface(typeof(IDebugModule).FullName) != null)
        {
          _modules.Add(Activator.CreateInstance(type) as IDebugModule);
        }
      }
    }

    public void Start(DebugContext context)
    {
      _context = context;
      _listener = new HttpListener();
      _listener.Prefixes.Add(_endpoint);
      _listener.Start();
      _running = true;

      // The accept loop runs on its own thread, so Start returns straight away.
      new Thread(this.Execute).Start();
    }

    private void Execute()
    {
      while (_running)
      {
        try
        {
          // GetContext blocks until a request arrives. Stopping the listener makes it throw
          // HttpListenerException, which is caught so the loop rechecks _running and ends.
          var ctx = _listener.GetContext();
          ThreadPool.QueueUserWorkItem((state) =>
          {
            HandleRequest(ctx);
          });
        }
        catch (HttpListenerException)
        {
          // local stop
        }
        Thread.Sleep(10);
      }
    }

    private void HandleRequest(HttpListenerContext context)
    {
      foreach (var module in _modules)
      {
        if (module.Handles(context.Request.Url))
        {
          // Handle is called inside the try block, so an exception from a module ends only this
          // request.
          try
          {
            var result = module.Handle(context.Request.Url, _context);
            // The module's result is sent as the text body with status 200.
            context.Response.StatusCode = 200;
            using (var writer = new StreamWriter(context.Response.OutputStream))
            {
              writer.Write(result);
              writer.Flush();
              writer.Close();
            }
            context.Response.Close();
          }
          catch (HttpListenerException)
          {
            // local stop
          }
          catch (Exception)
          {
            // Abort drops the connection instead of completing a response.
            context.Response.Abort();
          }
          return;
        }
      }

      // A URL no module handles gets an empty 404.
      context.Response.StatusCode = 404;
      context.Response.Close();
    }

    public void Stop()
    {
      _running = false;
      _context = null;
      Thread.Sleep(50);
      if (_listener != null)
        _listener.Stop();
    }

    public void Dispose()
    {
      // Stop only runs if Start has created a listener.
      if (_listener != null)
        Stop();
    }
  }
}
