/*
 * HTTP status codes with their numeric values, so batch responses cast directly from
 * HttpStatusCode.
 */
namespace GoogleLib.Service
{

	public enum BatchStatusCode
	{
		OK = 200,
		CREATED = 201,
		NO_CONTENT = 204,
		NOT_MODIFIED = 304,
		BAD_REQUEST = 400,
		UNAUTHORIZED = 401,
		FORBIDDEN = 403,
		NOT_FOUND = 404,
		CONFLICT = 409,
		GONE = 410,
		INTERNAL_SERVER_ERROR = 500,
	}

}
