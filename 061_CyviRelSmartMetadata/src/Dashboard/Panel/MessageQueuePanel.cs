using SolviVio.Configuration.Domain.Dashboards;
using System.Linq;
using System;
using System.Web.UI;
using System.IO;
using System.Net;
using CyviRel.Extensibility.Framework.IntelligenceServices;

namespace CyviRel.SmartMetadata.Dashboard.Panel
{
	/// <summary>
	/// Panel listing recent diagnostic log messages, newest first, under a header showing the queue
	/// length.
	/// </summary>
	class MessageQueuePanel : DashboardPanel
	{
		internal MessageQueuePanel(IDashboardDataProvider provider) : base()
		{
			this.Title = "";
			this.InnerContent = GetInnerContent(provider);
		}

		IDashboardContent GetInnerContent(IDashboardDataProvider provider)
		{
			StringWriter stringWriter = new StringWriter();

			{
				using (HtmlTextWriter writer = new HtmlTextWriter(stringWriter))
				{
					writer.AddStyleAttribute(HtmlTextWriterStyle.BorderWidth, "1px");
					writer.AddStyleAttribute(HtmlTextWriterStyle.BorderStyle, "solid");
					writer.AddStyleAttribute(HtmlTextWriterStyle.BorderColor, "#dadada");

					writer.RenderBeginTag(HtmlTextWriterTag.Div);

					writer.AddAttribute(HtmlTextWriterAttribute.Class, "title");
					writer.AddStyleAttribute(HtmlTextWriterStyle.BackgroundColor, "#f0f0f0");
					writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
					writer.AddStyleAttribute("line-height", "22px");
					writer.RenderBeginTag(HtmlTextWriterTag.Div);
					writer.RenderBeginTag(HtmlTextWriterTag.Span);
					// The header number comes from QueueLength, not from counting MsgQueue, so the
					// two can differ.
					writer.WriteEncodedText(provider.DashboardData.QueueLength.ToString() + " Most Recent Diagnostic Log Messages (Sorted From Newest to Oldest)");
					writer.RenderEndTag();
					writer.RenderEndTag();

					writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "12px");
					writer.RenderBeginTag(HtmlTextWriterTag.Div);
					// Reverse shows newest first, which assumes MsgQueue is stored oldest first.
					foreach (var log in provider.DashboardData.MsgQueue.Reverse())
					{
						string dateTime = log.DateTime.ToString("yyyy-MM-ddTHH:mm:ss ");
						string message = log.Message;
						// A message that fails to render is skipped so the rest of the log still
						// shows; a failure partway can leave that entry's tags open.
						try
						{
							writer.RenderBeginTag(HtmlTextWriterTag.Div);
							writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "gray");
							writer.RenderBeginTag(HtmlTextWriterTag.Span);
							writer.WriteEncodedText(dateTime);
							writer.RenderEndTag();
							writer.WriteBreak();

							// HtmlEncode encodes all \r\n as &#13;134; but for some reason Chrome cannot parse this and ends up interpreting all the const properties as html.
							// HtmlEncode also results in strange behavior with a name followed by an e-mail address in angle brackets, where Chrome again interprets the bracketed address as html by default, due to missing ';'.
							message = WebUtility.HtmlEncode(message);
							// Newlines become <br/> only after encoding, so these tags stay markup
							// while everything in the message is escaped; only Environment.NewLine
							// (\r\n) is replaced, not lone \n.
							message = message.Replace(Environment.NewLine, "<br/>");
							// Be sure to use 'Write' instead of 'WriteUnencoded' because strings may contain script.
							writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "black");
							writer.RenderBeginTag(HtmlTextWriterTag.Span);
							// Write emits the text as is, which is needed to keep the <br/> tags;
							// the message is already encoded above.
							writer.Write(message);
							writer.RenderEndTag();

							writer.WriteBreak();
							writer.WriteBreak();
							writer.RenderEndTag();
						}
						catch (Exception )
						{

						}
					}
					// Closes the message-list div, then the bordered outer div.
					writer.RenderEndTag();					
					writer.RenderEndTag();
					
					
				}

				return new DashboardCustomContent(stringWriter.ToString());
			}
		}

	}
}
