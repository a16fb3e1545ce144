/*
 * Abstract base for messages; its protected empty constructor lets only derived classes create
 * instances.
 */
namespace CyvaNex
{
//##################################################################################################

public abstract class DXMessage
{

	protected DXMessage()
	{

	}
}

//##################################################################################################
}
