/*
 * Collects parameter=value pairs in the order they are added and joins them with '&' into a URL
 * query, formatting ints with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Shared.VideoProcessing.VapixMediaStreaming.Private;

internal class UrlQueryParts
{
	private readonly List<string> parts = new();

	public void Add(string parameter, string value)
	{
		this.parts.Add(String.Format(
			CultureInfo.InvariantCulture,
			"{0}={1}",
			parameter,
			value));
	}

	public void Add(string parameter, int value)
	{
		this.Add(parameter, value.ToString(CultureInfo.InvariantCulture));
	}
	public override string ToString()
	{
		// Aggregate without a seed throws on an empty list, so at least one part must be added
		// before joining.
		return this.parts.Aggregate((workingSentence, next) => workingSentence + '&' + next);
	}
}
