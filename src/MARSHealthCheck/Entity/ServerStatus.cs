/*
 * Plain data holder for a server's id, name and active flag.
 */
namespace MARSHealthCheck.Entity
{
    public class ServerStatus
    {
          public int ServerId { get; set; }

          public string ServerName { get; set; }

          public bool IsActive { get; set; }
    }
}
