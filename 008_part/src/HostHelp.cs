/// <summary>The host command line's help: its verbs and their options.</summary>
internal static class HostHelp
{
    public static void WriteHelp()
    {
        Console.WriteLine("""
            solvador-host: the solvaDor host's command line

              init --endpoint <host> [--listen-port N] [--control-port N] [--subnet CIDR] [--dns IP,IP] [--mtu N] [--force]
                                      set this PC up as a host (--force replaces an initialised host; devices pair again)
              status                  the host service's status
              pair [name]             a new pairing code for a device
              disconnect              end the current session
              server set <code> | server clear | server status
                                      the solvaDor server the host connects to
              connect --server-ip <host> --server-port <port> --pin <sha256>
                                      set the solvaDor server and connect to it now
              autoconnect-enable | autoconnect-disable
                                      whether the service connects to its server when it starts
              startup --action enable|disable|status
                                      enable: connect (with the connect options), then autoconnect-enable;
                                      disable: autoconnect-disable; status: that choice and the server
              check                   the host's checks (exit code 1 when one fails)
              service --action install|uninstall|start|stop|restart|status
                                      the host service "solvador-host"
            """);
    }
}
