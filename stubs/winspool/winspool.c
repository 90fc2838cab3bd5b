/* Stand-in for Windows' winspool.Drv, which exists only on Windows: the functions that PelteVo's RawPrinterHelper
 * imports, with the same signatures, over CUPS. Each document becomes one raw job on the CUPS queue of that name. */
#include <cups/cups.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct
{
	char name[256];
	int job_id;
} printer_t;

typedef struct
{
	const uint16_t *pDocName;
	const uint16_t *pOutputFile;
	const uint16_t *pDatatype;
} DOC_INFO_1W;

/* Mono marshals CharSet.Unicode strings as UTF-16. */
static void to_utf8(const uint16_t *src, char *dst, size_t size)
{
	size_t n = 0;
	for (; src && *src; src++)
	{
		uint32_t c = *src;
		if (c >= 0xD800 && c < 0xDC00 && src[1] >= 0xDC00 && src[1] < 0xE000)
		{
			c = 0x10000 + ((c - 0xD800) << 10) + (*++src - 0xDC00);
		}

		char buf[4];
		size_t len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
		if (n + len >= size)
		{
			break;
		}

		if (len == 1)
		{
			buf[0] = (char)c;
		}
		else
		{
			for (size_t i = len - 1; i > 0; i--, c >>= 6)
			{
				buf[i] = (char)(0x80 | (c & 0x3F));
			}

			buf[0] = (char)((0xF00 >> len) | c);
		}

		for (size_t i = 0; i < len; i++)
		{
			dst[n++] = buf[i];
		}
	}

	dst[n] = '\0';
}

int OpenPrinterW(const uint16_t *pPrinterName, void **phPrinter, void *pDefault)
{
	(void)pDefault;
	*phPrinter = NULL;
	printer_t *printer = calloc(1, sizeof(printer_t));
	to_utf8(pPrinterName, printer->name, sizeof(printer->name));
	cups_dest_t *dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, printer->name, NULL);
	if (dest == NULL)
	{
		free(printer);
		return 0;
	}

	cupsFreeDests(1, dest);
	*phPrinter = printer;
	return 1;
}

int ClosePrinter(void *hPrinter)
{
	free(hPrinter);
	return 1;
}

int StartDocPrinterW(void *hPrinter, int level, const DOC_INFO_1W *pDocInfo)
{
	printer_t *printer = hPrinter;
	char title[256];
	(void)level;
	to_utf8(pDocInfo->pDocName, title, sizeof(title));
	printer->job_id = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, title, 0, NULL);
	if (printer->job_id == 0)
	{
		return 0;
	}

	if (cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, printer->job_id, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
	{
		cupsCancelJob(printer->name, printer->job_id);
		return 0;
	}

	return printer->job_id;
}

int StartPagePrinter(void *hPrinter)
{
	return hPrinter != NULL;
}

int EndPagePrinter(void *hPrinter)
{
	return hPrinter != NULL;
}

int WritePrinter(void *hPrinter, const void *pBuf, int cbBuf, int *pcWritten)
{
	(void)hPrinter;
	*pcWritten = 0;
	if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, pBuf, (size_t)cbBuf) != HTTP_STATUS_CONTINUE)
	{
		return 0;
	}

	*pcWritten = cbBuf;
	return 1;
}

int EndDocPrinter(void *hPrinter)
{
	printer_t *printer = hPrinter;
	return cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK;
}
