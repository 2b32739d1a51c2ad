/*
 * Declares an empty service class whose parameterless constructor does nothing.
 */
namespace Pelrinor.Sphere.Api.Main.Services.Board.NotificationService;

public class BoardNotificationService
{
    public BoardNotificationService()
    {
        
    }       
}
