/*
 * Issues and reads HMAC-SHA256 signed JWTs that describe an OpenApiKey, and encrypts or decrypts
 * streams with a fresh AES-256 key that is itself wrapped with RSA. CreateJwtToken packs the key's
 * Uid, Name, update date and optional role into claims, and ReadJwtToken turns such a token back
 * into an OpenApiKey. Encrypt needs a token that ReadJwtToken accepts and returns the ciphertext
 * together with the RSA-wrapped JSON of the key and IV, and Decrypt takes that pair back to
 * plaintext. Both RSA helpers share one lazily created provider, so each call re-imports the key
 * it needs. Errors are logged and become null or the untouched input instead of exceptions.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Main.Services.OpenApi.Security;


/// <summary>
/// Защищенные данные
/// </summary>
public class EncryptedKey
{
	/// <summary>
	/// Ключ шифрования
	/// </summary>
	public byte[] Key { get; set; }

	/// <summary>
	/// Дополнительные данные шифрования 
	/// </summary>
	public byte[] IV { get; set; }
}

/// <summary>
/// Сервис безопасности от подмены данных OpenApi
/// </summary>
[SphereService( ServiceLifetime.Scoped )]
public partial class OpenApiSecurityService
{
	/// <summary>
	/// HMAC key built from the UTF-8 bytes of Issuer plus a fixed suffix, so an Issuer of "api"
	/// gives the 25 bytes of "api.Symetric.Security.Key".
	/// </summary>
	private readonly byte[] _jwtTokenKey;
	/// <summary>
	/// Shared by both GetRSACryptoService overloads; each overload overwrites its key material, so
	/// the key it holds is whichever overload ran last.
	/// </summary>
	private RSACryptoServiceProvider _rsa = null;

	/// <summary>
	/// Источник данных для токена
	/// </summary>
	public string Issuer { get; private set; }
	
	/// <summary>
	/// Алгоритм кодирования токена
	/// </summary>
	readonly string _jwtSecurityAlgorithm = SecurityAlgorithms.HmacSha256;


	/// <param name="configuration">Конфигурация приложения</param>
	/// <exception cref="ArgumentException">Ошибка состава сервиса безопасности</exception>
	public OpenApiSecurityService( IConfiguration configuration, ILogger<OpenApiSecurityService> logger )
	{
		var s_issuer = configuration.GetSection( "ProtectedData" ).GetValue<string>( "Issuer" );
		// Without an Issuer the service cannot be built, because both the signing key and every
		// claim's issuer come from it.
		if ( string.IsNullOrWhiteSpace( s_issuer ) )
		{
			throw new ArgumentException( nameof( Issuer ) );
		}

		Issuer = s_issuer;
		_jwtTokenKey = Encoding.UTF8.GetBytes( Issuer + ".Symetric.Security.Key" );
		_logger = logger;
	}

	readonly ILogger<OpenApiSecurityService> _logger;


	/// <summary>
	///  Формирование токена(JWT)
	/// </summary>
	/// <param name="key">Ключ OpenApi</param>
	/// <param name="role">Роль</param>
	/// <returns>Токен или null в случае ошибки</returns>
	public Task<string> CreateJwtToken( OpenApiKey key, string? role = null )
	{
		// The date claim uses ApiKeyDateUpdate when it is set and DateCreate otherwise, formatted
		// with the current culture.
		var claims = new List<Claim>()
		{
			new Claim(
				type: ClaimTypes.Sid,
				value: key.Uid.ToString(),
				valueType: ClaimValueTypes.Sid,
				issuer: Issuer ),
			new Claim(
				type: ClaimTypes.Name,
				value: key.Name,
				valueType: ClaimValueTypes.String,
				issuer: Issuer ),
			new Claim(
				type: ClaimTypes.DateOfBirth,
				value: ( key.ApiKeyDateUpdate ?? key.DateCreate ).ToString(),
				valueType: ClaimValueTypes.DateTime,
				issuer: Issuer )
		};
		// roleClaims and later _viewClaims point to the same list as claims, so the role is added
		// to the claim set that gets signed.
		var roleClaims = claims;
		if( !string.IsNullOrEmpty( role ) )
		{
			roleClaims.Add( new Claim(
				type: ClaimTypes.Role,
				value:role,
				valueType: ClaimValueTypes.String,
				issuer: Issuer ) );
		}
		var _issuer = Issuer;
		var now = DateTime.UtcNow;
		var _viewClaims = roleClaims;
		var _notBefore = now;
		{	// Хеширование сообщения
			var singingCredential = new SigningCredentials( new SymmetricSecurityKey( _jwtTokenKey ), _jwtSecurityAlgorithm );
			var jwt = new JwtSecurityToken(
				issuer: _issuer,
				claims: _viewClaims,
				notBefore: _notBefore,
				signingCredentials: singingCredential
				);
			var handler = new JwtSecurityTokenHandler();
			try
			{
				// WriteToken signs the header and payload with the HMAC key; any failure is caught
				// and returned as a null token.
				var jwtToken = handler.WriteToken( jwt );
				return Task.FromResult<string>( jwtToken );
			}
			catch ( Exception ex )
			{
				_logger.LogError( ex, $"Ошибка создания токена" );

				return Task.FromResult<string>( null );
			}
		}
	}

	/// <summary>
	/// Чтение полезной нагрузки токена (JWT)
	/// </summary>
	/// <param name="token">Токен</param>
	/// <returns>Данные ключа или null в случае ошибки</returns>
	public Task<OpenApiKey> ReadJwtToken( string token )
	{
		try
		{
			var handler = new JwtSecurityTokenHandler();
			// A malformed token throws here, and the catch below turns that into a null result.
			var jwtsecurityToken = handler.ReadJwtToken( token );
			// Tokens with repeated claims are rejected, so each FirstOrDefault below reads a
			// single value.
			if( HasRepeatedClaims( jwtsecurityToken.Claims.ToList() ) )
			{
				return Task.FromResult<OpenApiKey>( null );
			}
			// A missing or unparsable Sid leaves _uid as Guid.Empty; a bad date leaves
			// _apiKeyUpdateDate as DateTime.MinValue. The role claim is not read back.
			Guid.TryParse( jwtsecurityToken.Claims.FirstOrDefault( x => x.Type == ClaimTypes.Sid )?.Value, out var _uid );
			DateTime.TryParse( jwtsecurityToken.Claims.FirstOrDefault( x => x.Type == ClaimTypes.DateOfBirth )?.Value, out var _apiKeyUpdateDate );

			var info = new OpenApiKey
			{
				Uid = _uid,
				Name = jwtsecurityToken.Claims.FirstOrDefault( x => x.Type ==  ClaimTypes.Name )?.Value,
				ApiKeyDateUpdate = _apiKeyUpdateDate,
				ApiKey = token
			};

			return Task.FromResult<OpenApiKey>( info );
		}
		catch ( Exception ex )
		{
			_logger.LogError( ex, $"Ошибка чтения токена" );

			return Task.FromResult<OpenApiKey>( null );
		}
	}

	/// <summary>
	/// Получение сервиса шифрования данных
	/// </summary>
	/// <param name="openKey">открытый ключ шифрования</param>
	/// <returns></returns>
	private RSACryptoServiceProvider GetRSACryptoService( byte[] openKey )
	{
		if( _rsa == null )
		{
			// Key size only matters until a key is imported, since both overloads replace the key
			// right away.
			_rsa = new RSACryptoServiceProvider( 1024 );
		}
		int bytes_count;
		// Expects a PKCS#1 DER public key; this replaces any private key the shared instance held.
		_rsa.ImportRSAPublicKey( openKey, out bytes_count );

		return _rsa;
	}

	/// <summary>
	/// Получение сервиса шифрования данных со встроенным закрытым ключом
	/// </summary>
	/// <returns></returns>
	private RSACryptoServiceProvider GetRSACryptoService()
	{
		if( _rsa == null )
		{
			_rsa = new RSACryptoServiceProvider( 1024 );
		}
		// Reloads the embedded key pair on every call, which puts the private key back after the
		// other overload has left a public key only.
		_rsa.FromXmlString( "<RSAKeyValue>" +
			"<Modulus>MODULUS_PLACEHOLDER</Modulus>" +
			"<Exponent>EXPONENT_PLACEHOLDER</Exponent>" +
			"<P>P_PLACEHOLDER</P>" +
			"<Q>Q_PLACEHOLDER</Q>" +
			"<DP>DP_PLACEHOLDER</DP>" +
			"<DQ>DQ_PLACEHOLDER</DQ>" +
			"<InverseQ>INVERSEQ_PLACEHOLDER</InverseQ>" +
			"<D>D_PLACEHOLDER</D>" +
			"</RSAKeyValue>" );
		return _rsa;
	}

	public async Task<(Stream, byte[])> Encrypt( Stream data, string token)
	{
		if ( data != null &&
			data.CanRead &&
			!string.IsNullOrEmpty( token ) )
		{
			try
			{
				MemoryStream buf = new MemoryStream();
				// A stream that cannot seek throws here, and the catch then returns the input with
				// a null key.
				data.Seek( 0, SeekOrigin.Begin );
				await data.CopyToAsync( buf );
				using ( var aes = Aes.Create() )
				{
					aes.KeySize = 256;
					aes.GenerateKey();
					aes.GenerateIV();
					var encryptedKey = new EncryptedKey()
					{
						Key = aes.Key,
						IV = aes.IV,
					};
					// Key and IV travel as JSON with Base64 arrays, about 86 bytes for a 32-byte
					// key and 16-byte IV, which must fit the PKCS#1 v1.5 limit of the RSA key.
					var json = System.Text.Json.JsonSerializer.Serialize( encryptedKey );
					var encryptedKeyData = Encoding.UTF8.GetBytes( json );
					// Шифруем сам ключ шифрования
					var openKeyInfo = await ReadJwtToken( token );
					if( openKeyInfo == null )
					{
						// The token is only checked for readability, and its contents are not used
						// for the encryption.
						throw new InvalidOperationException( nameof( ReadJwtToken ) );
					}
					var oKey = GetRSACryptoService().ExportRSAPublicKey();
					// The public key is exported from the embedded pair and imported again, then
					// the wrapping uses PKCS#1 v1.5 padding because fOAEP is false.
					encryptedKeyData = GetRSACryptoService( oKey ).Encrypt( encryptedKeyData, false );
					// Шифруем поток данных
					using ( var target = new MemoryStream() )
					{
						using ( var cryptoStream = new CryptoStream( target, aes.CreateEncryptor(), CryptoStreamMode.Write ) )
						{
							// Disposing the CryptoStream at the end of this block writes the final
							// padded AES block, so target is complete only after it.
							await cryptoStream.WriteAsync( buf.ToArray() );
						}
						buf.Seek( 0, SeekOrigin.Begin );
						buf.SetLength( 0 );
						// buf is reused for the ciphertext and is left positioned at its end;
						// Decrypt seeks to zero before reading.
						await buf.WriteAsync( target.ToArray() );
					}
					return (buf, encryptedKeyData);
				}
			}
			catch( Exception ex )
			{
				_logger.LogError( ex, $"Ошибка шифрования потока данных" );
			}
		}
		// Invalid input or any failure returns the original stream unencrypted with a null key.
		return (data, null);
	}

	public async Task<Stream> Decrypt( Stream data, byte[] encryptedKey  )
	{
		if( data != null && data.CanRead && encryptedKey != null && encryptedKey.Length > 0 )
		{
			try
			{
				// расшифровываем ключ шифрования
				var decryptedKeyData = GetRSACryptoService().Decrypt( encryptedKey, false );
				var decryptedJson = Encoding.UTF8.GetString( decryptedKeyData );
				var encryptedKeyObj = JsonSerializer.Deserialize<EncryptedKey>( decryptedJson );
				if ( encryptedKeyObj != null &&
					encryptedKeyObj.Key != null &&
					encryptedKeyObj.Key.Length > 0 &&
					encryptedKeyObj.IV != null &&
					encryptedKeyObj.IV.Length > 0 )
				{
					var pdata = new MemoryStream();
					using ( var aes = Aes.Create() )
					using ( var target = new MemoryStream() )
					{
						data.Seek( 0, SeekOrigin.Begin );
						await data.CopyToAsync( target );
						target.Seek( 0, SeekOrigin.Begin );
						var buffer = new byte[4096];
						using ( var cstream = new CryptoStream( target, aes.CreateDecryptor( encryptedKeyObj.Key, encryptedKeyObj.IV ), CryptoStreamMode.Read ) )
						{
							int readedBytes;
							// Reads in 4 KB blocks until the decryptor reports end of stream,
							// which also strips the padding.
							while ( ( readedBytes = await cstream.ReadAsync( buffer, 0, buffer.Length ) ) > 0 )
							{
								pdata.Write( buffer, 0, readedBytes );
							}
						}
					}
					// pdata is returned positioned at its end.
					return pdata;
				}
			}
			catch ( Exception ex )
			{
				_logger.LogError( ex, $"Ошибка расшифрования потока данных" );
			}
		}
		// A null or empty key, an invalid key object or any failure returns the input stream
		// unchanged.
		return data;
	}
}
