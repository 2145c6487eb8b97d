/*
 * Collects the OCR result for one page image as a list of text lines and picture areas, cleans and
 * orders that list with a fixed chain of layout passes, and renders it as plain text, Aozora-style
 * markup or EPUB HTML. Callers build an instance with the image size and the per-column and
 * per-row pixel counts, feed it through addLine and addPict, then call one of the get...Text
 * methods. The first such call runs execAnalyze once and sets isAnalyzed, so lines added
 * afterwards are never analysed. Every pass works on the shared lines list by index, marking
 * entries invalid, removing them or reordering them, and most passes rely on the order and flags
 * left by earlier ones. Thresholds come from the MySetting singleton.
 */
using Google.Cloud.Vision.V1;
using System.IO;

namespace OCR_APP
{
	/// <summary>
	/// Holds one page's recognised lines, the bounding box of all content on the page, and the
	/// flags the analysis passes set for the output methods.
	/// </summary>
	[System.Serializable()]
	public class OCRResult
	{
		/// <summary>
		/// One recognised text line or one picture area. For text, the passes treat text and rect
		/// as parallel, one rectangle per character, and index both with the same position.
		/// fullRect bounds the whole line, and chWMax/chHMax hold the capped largest character
		/// size.
		/// </summary>
		public class Line
		{
			public string text;
			/// <summary>
			/// Bounding box of the line's characters, or the area of a picture; the block, merge
			/// and ordering passes compare these boxes rather than single characters.
			/// </summary>
			public System.Drawing.Rectangle fullRect;
			public int chWMax;
			public int chHMax;
			/// <summary>
			/// Shift along the reading axis set by chkAngle for lines below the first line of a
			/// block; chkTopDown and chkConnectLine add it to character positions so a skewed scan
			/// lines up.
			/// </summary>
			public int rotOfst;
			/// <summary>
			/// Set by chkTopDown when the line starts a paragraph; the output methods prefix such
			/// lines with a full-width space.
			/// </summary>
			public bool isNewParagraph = false;
			/// <summary>
			/// Set by chkBlankLine when the gap after this line is wide; output then inserts an
			/// empty line, or the page-end marker on the last entry.
			/// </summary>
			public bool isNextLineBlank = false;
			/// <summary>
			/// Set by chkConnectLine when the line runs to the end of its block and its text
			/// continues on the next line.
			/// </summary>
			public bool isConnectNextLine = false;
			public bool isPicture = false;
			/// <summary>
			/// Saved image path for a picture; empty until makePicture saves the area.
			/// </summary>
			public string imgPath;
			/// <summary>
			/// MemberwiseClone is a shallow copy, so the clone and the original share the same rect
			/// list object.
			/// </summary>
			public Line Clone()
			{
				return (Line)MemberwiseClone();
			}
			/// <summary>
			/// False marks a line dropped from the text; updateLinesInfo removes such entries
			/// unless they are pictures.
			/// </summary>
			public bool isValidText = true;
			public System.Collections.Generic.List<System.Drawing.Rectangle> rect = new System.Collections.Generic.List<System.Drawing.Rectangle>();
			/// <summary>
			/// Defaults to vertical, but addLine always overwrites it from the character layout or
			/// the page direction.
			/// </summary>
			public bool isVertical = true;
		}
		/// <summary>
		/// A run of lines lines[startline..endline] with its bounding box, used only by
		/// chkBlockOrder; the minimums start at 65535 so the first line always replaces them.
		/// </summary>
		class TextBlock
		{
			public int startline = 0;
			public int endline = 0;
			public int maxX = 0;
			public int maxY = 0;
			public bool isChecked = false;
			public bool isVert = true;
			public int minX = 65535;
			public int minY = 65535;
		}

		/// <summary>
		/// The working list every pass shares; entries are addressed by index, so any removal
		/// shifts later indices.
		/// </summary>
		public System.Collections.Generic.List<Line> lines;
		/// <summary>
		/// Settings singleton that supplies every threshold used below.
		/// </summary>
		private MySetting config = MySetting.GetInstance();
		/// <summary>
		/// Tilt ratio chosen by chkAngle: the slope is angleOfst / angleLine, both in pixels;
		/// angleLine stays 0 when no tilted line is found.
		/// </summary>
		public int angleOfst;
		public int angleLine;
		/// <summary>
		/// Bounding box of all content; the start values make the first added line or picture
		/// replace them, and updateLinesInfo recomputes them after removals.
		/// </summary>
		public int dataXmin = 65535;
		public int dataXmax = 0;
		public int dataYmin = 65535;
		public int dataYmax = 0;
		/// <summary>
		/// Set by chkSubTitleLine; makes output mark the first line or begin a new page/section.
		/// </summary>
		public bool isHaveSubTitle = false;
		/// <summary>
		/// Guards execAnalyze so the destructive passes run once per instance.
		/// </summary>
		public bool isAnalyzed = false;
		/// <summary>
		/// Page reading direction; passes keep lines that match it as text and may turn lines that
		/// do not into pictures.
		/// </summary>
		public bool isVertical = true;
		public string inFile;
		public int pictSizeX;
		public int pictSizeY;
		/// <summary>
		/// Pixel counts per column (linePixX, indexed by x) and per row (linePixY, indexed by y);
		/// when either is null, subShrinkPict leaves rectangles unchanged.
		/// </summary>
		public int[] linePixX;
		public int[] linePixY;

		/// <summary>
		/// Parameterless constructor is private, so code outside the class must use the constructor
		/// that supplies the page size.
		/// </summary>
		private OCRResult()
		{
			lines = new System.Collections.Generic.List<Line>();
		}

		/// <summary>
		/// Stores the page size, the pixel count arrays and the page direction; the arrays are kept
		/// by reference, not copied.
		/// </summary>
		public OCRResult(string inputFile, int X, int Y, int[] pixX, int[] pixY, bool isVert)
		{
			inFile = inputFile;
			pictSizeX = X;
			pictSizeY = Y;
			linePixX = pixX;
			linePixY = pixY;
			isVertical = isVert;
			lines = new System.Collections.Generic.List<Line>();
		}
		/// <summary>
		/// Adds one recognised line: works out its direction from the spacing of two neighbouring
		/// characters, computes its bounding box and capped character size, and widens the page
		/// bounds.
		/// </summary>
		public void addLine(string text , System.Drawing.Rectangle[] rectList)
		{
			// A count mismatch is only logged; the line is still added with text and rectangles
			// exactly as given.
			if(text.Length!=rectList.Length)
			{
				MyDebugOut("addLine: Unexpected text[" + text.Length.ToString() + "]=" + text + " / RectNum=" + rectList.Length.ToString());
			}
			// Empty text or an empty rectangle list adds nothing and leaves the page bounds
			// unchanged.
			if (text.Length == 0)
			{
				return;
			}
			if( rectList.Length==0)
			{
				return;
			}
			Line addLine = new Line();
			// A single character has no neighbour to judge direction from, so it takes the page
			// direction.
			if ( rectList.Length==1)
			{
				addLine.isVertical = isVertical;
			}
			else if (rectList.Length>1)
			{
				// Looks for the first pair of neighbouring characters whose boxes do not touch,
				// because touching boxes give an unreliable step; if every pair touches, the first
				// pair is used.
				int i=0;
				for (i = 0; i < rectList.Length-1; i++)
				{
					if (rectList[i].IntersectsWith(rectList[i + 1]) == false)
					{
						break;
					}
				}
				if (i == rectList.Length-1)
				{
					i = 0;
				}
				// Direction is the axis along which the next character moves further, measured in
				// character sizes; e.g. boxes (100,50,30,30) and (102,85,30,30) give Xdiff 2/30 =
				// 0.07 and Ydiff 35/30 = 1.17, so the line is vertical.
				double Xdiff = System.Math.Abs((double)(rectList[i].X - rectList[i + 1].X) / rectList[i].Width);
				double Ydiff = System.Math.Abs((double)(rectList[i].Y - rectList[i + 1].Y) / rectList[i].Height);
				if (Xdiff< Ydiff)
				{
					addLine.isVertical = true;
				}
				else
				{
					addLine.isVertical = false;
				}
			}
			int TextMaxX = 0;
			int TextMaxY = 0;
			int TextMinX = 65535;
			int TextMinY = 65535;
			int CharMaxW = 0;
			int CharMaxH = 0;
			// Boxes with negative width or height are skipped for the bounds and sizes but are
			// still stored in rect below.
			foreach (System.Drawing.Rectangle r in rectList)
			{
				if (r.Width < 0 || r.Height < 0)
				{
					continue;
				}
				if (r.X < TextMinX)
				{
					TextMinX = r.X;
				}
				if (r.Y < TextMinY)
				{
					TextMinY = r.Y;
				}
				if (r.X + r.Width > TextMaxX)
				{
					TextMaxX = r.X + r.Width;
				}
				if (r.Y + r.Height > TextMaxY)
				{
					TextMaxY = r.Y + r.Height;
				}
				// In horizontal text a box at least four times as wide as it is tall is not
				// counted as a character width, so a run of merged glyphs does not inflate chWMax.
				if (r.Width > CharMaxW)
				{
					if (addLine.isVertical || r.Width < r.Height * 4)
					{
						CharMaxW = r.Width;
					}
				}
				// In vertical text a box at least twice as tall as it is wide is likewise ignored
				// for chHMax.
				if (r.Height > CharMaxH)
				{
					if (!addLine.isVertical || r.Height < r.Width * 2)
					{
						CharMaxH = r.Height;
					}
				}
			}
			if (addLine.isVertical)
			{
				// With chWMax 30 and a tallest glyph of 50, the cap gives chHMax 30 * 12 / 10 =
				// 36.
				if (CharMaxH > CharMaxW * 12 / 10)
				{
					CharMaxH = CharMaxW * 12 / 10;		// 文字高さ上限12/10 → ルビ誤検出防止＆擬似改行防止
				}
			}
			else
			{
				// With chHMax 20 and a widest glyph of 40, the cap gives chWMax 20 * 15 / 10 = 30.
				if (CharMaxW > CharMaxH * 15 / 10)
				{
					CharMaxW = CharMaxH * 15 / 10;		// 文字幅上限15/10
				}
			}
			// The page bounds only grow here; shrinking after deletions is left to
			// updateLinesInfo.
			if(TextMinX<dataXmin)
			{
				dataXmin = TextMinX;
			}
			if (TextMinY < dataYmin)
			{
				dataYmin = TextMinY;
			}
			if (TextMaxX>dataXmax)
			{
				dataXmax = TextMaxX;
			}
			if (TextMaxY > dataYmax)
			{
				dataYmax = TextMaxY;
			}
			addLine.text = text;
			for (int i = 0; i < rectList.Length; i++)
			{
				addLine.rect.Add(rectList[i]);
			}
			// fullRect is the union of the non-negative character boxes, given as origin plus
			// size.
			addLine.fullRect.X = TextMinX;
			addLine.fullRect.Y = TextMinY;
			addLine.fullRect.Width = TextMaxX - TextMinX;
			addLine.fullRect.Height = TextMaxY - TextMinY;
			addLine.chWMax = CharMaxW;
			addLine.chHMax = CharMaxH;
			MyDebugOut("addLine: L[" + lines.Count.ToString() + ":V=" + addLine.isVertical.ToString() + "]=" + addLine.text + addLine.fullRect.ToString());
			lines.Add(addLine);
		}
		/// <summary>
		/// Adds a picture area as a Line with isPicture set and isValidText cleared, so the text
		/// passes skip it; areas with zero or negative size are ignored.
		/// </summary>
		public void addPict(System.Drawing.Rectangle rect)
		{
			if (rect.Width <= 0 || rect.Height <= 0)
			{
				return;
			}
			if (rect.X < dataXmin)
			{
				dataXmin = rect.X;
			}
			if (rect.Y < dataYmin)
			{
				dataYmin = rect.Y;
			}
			if (rect.X + rect.Width > dataXmax)
			{
				dataXmax = rect.X + rect.Width;
			}
			if (rect.Y + rect.Height > dataYmax)
			{
				dataYmax = rect.Y + rect.Height;
			}
			Line addLine = new Line();
			addLine.isPicture = true;
			addLine.isValidText = false;
			addLine.fullRect = rect;
			// The image file is written later by makePicture, which fills imgPath.
			addLine.imgPath = "";
			MyDebugOut("addPict: L[" + lines.Count.ToString() + "]=" + addLine.fullRect.ToString());
			lines.Add(addLine);
		}
		/// <summary>
		/// Removes every entry that is neither valid text nor a picture, then recomputes the page
		/// bounds from the remaining boxes, pictures included.
		/// </summary>
		private void updateLinesInfo()
		{
			// Minimums start at the page size, so an empty list ends with dataXmin = pictSizeX and
			// dataXmax = 0.
			int TextMinX = pictSizeX;
			int TextMaxX = 0;
			int TextMinY = pictSizeY;
			int TextMaxY = 0;
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText == false && lines[i].isPicture==false)
				{
					MyDebugOut("delLine: Pict=" + lines[i].isPicture.ToString() + " / Txt=" + lines[i].text);
					lines.RemoveAt(i);
					// Stepping i back after RemoveAt makes the next iteration read the entry that
					// moved into this slot.
					i--;
					continue;
				}
				if (TextMinX > lines[i].fullRect.X)
				{
					TextMinX = lines[i].fullRect.X;
				}
				if (TextMinY > lines[i].fullRect.Y)
				{
					TextMinY = lines[i].fullRect.Y;
				}
				if (TextMaxX < lines[i].fullRect.X + lines[i].fullRect.Width)
				{
					TextMaxX = lines[i].fullRect.X + lines[i].fullRect.Width;
				}
				if (TextMaxY < lines[i].fullRect.Y + lines[i].fullRect.Height)
				{
					TextMaxY = lines[i].fullRect.Y + lines[i].fullRect.Height;
				}
			}
			dataXmin = TextMinX;
			dataYmin = TextMinY;
			dataXmax = TextMaxX;
			dataYmax = TextMaxY;
		}
		/*************************************************/
		// 同一ブロックの行取得
		/*************************************************/
		private void getLineBlock(ref int start, out int end, bool isChkSize = true)
		{
			// Grows the inclusive range start..end outward from the given line while the next
			// valid line passes isSameTextBlock against the current edge line, so a block is a
			// chain of similar neighbours. Invalid lines in between are skipped rather than ending
			// the block, so callers must still check isValidText inside the range. An invalid
			// starting line gives a one-line block.
			int startBase = start;
			end = start;
			if (lines[start].isValidText == false)
			{
				return;
			}
			// Upward search compares each candidate with the current top of the block, not with
			// the line the search began at.
			for (int i = startBase - 1; i >= 0; i--)
			{
				if (lines[i].isValidText)
				{
					if (isSameTextBlock(start, i, isChkSize) == false)
					{
						break;
					}
					start = i;
				}
			}
			for (int i = startBase + 1; i < lines.Count; i++)
			{
				if (lines[i].isValidText)
				{
					if (isSameTextBlock(end, i, isChkSize) == false)
					{
						break;
					}
					end = i;
				}
			}
		}
		/*************************************************/
		// 同一ブロックかどうかのチェック
		/*************************************************/
		private bool isSameTextBlock(int fLine, int tLine, bool isChkSize = true)
		{
			// Two lines belong to one block when they share a direction, their character sizes are
			// close (when isChkSize is set), their spans along the reading axis are not far apart,
			// and their positions across it are within about one line pitch.
			if (lines[fLine].isVertical != lines[tLine].isVertical)
			{
				return false;
			}
			// The larger character size of the pair is the unit for every distance check below.
			int MaxH = System.Math.Max(lines[fLine].chHMax, lines[tLine].chHMax);
			int MaxW = System.Math.Max(lines[fLine].chWMax, lines[tLine].chWMax);
			if (isChkSize)
			{
				int th1 = config.textBlkCharSizeTh;
				int th2 = config.textBlkCharSizeTh;
				// Lines shorter than five characters get ten more points of tolerance, as long as
				// the threshold stays below 90; e.g. with textBlkCharSizeTh 20 and MaxW 40, a
				// six-character line needs chWMax of at least 32, a three-character line only 28.
				if (th1 < 90 && lines[fLine].text.Length < 5)
				{
					th1 += 10;
				}
				if (th2 < 90 && lines[tLine].text.Length < 5)
				{
					th2 += 10;
				}
				// The size compared is the one across the reading axis: character width for
				// vertical lines, height for horizontal ones.
				if (lines[fLine].isVertical)
				{
					if (lines[fLine].chWMax < MaxW * (100 - th1) / 100)
					{
						return false;
					}
					if (lines[tLine].chWMax < MaxW * (100 - th2) / 100)
					{
						return false;
					}
				}
				else
				{
					if (lines[fLine].chHMax < MaxH * (100 - th1) / 100)
					{
						return false;
					}
					if (lines[tLine].chHMax < MaxH * (100 - th2) / 100)
					{
						return false;
					}
				}
			}
			// Lines whose spans along the reading axis are separated by more than MaxH *
			// textBlkTopPosTh are in different blocks, checked in both orders.
			if (lines[fLine].isVertical)
			{
				if (lines[fLine].fullRect.Y + lines[fLine].fullRect.Height + MaxH * config.textBlkTopPosTh < lines[tLine].fullRect.Y)
				{
					return false;
				}
				if (lines[tLine].fullRect.Y + lines[tLine].fullRect.Height + MaxH * config.textBlkTopPosTh < lines[fLine].fullRect.Y)
				{
					return false;
				}
				// Neighbouring columns must sit within MaxW * (1 + textBlkIntervalTh); e.g. MaxW
				// 30 with an interval threshold of 1 allows an X difference up to 60.
				if (System.Math.Abs(lines[fLine].fullRect.X - lines[tLine].fullRect.X) > MaxW * (1+ config.textBlkIntervalTh))
				{
					return false;
				}
			}
			else
			{
				if (lines[fLine].fullRect.X + lines[fLine].fullRect.Width + MaxW * config.textBlkTopPosTh < lines[tLine].fullRect.X)
				{
					return false;
				}
				if (lines[tLine].fullRect.X + lines[tLine].fullRect.Width + MaxW * config.textBlkTopPosTh < lines[fLine].fullRect.X)
				{
					return false;
				}
				if (System.Math.Abs(lines[fLine].fullRect.Y - lines[tLine].fullRect.Y) > MaxH * (1+ config.textBlkIntervalTh))
				{
					return false;
				}
			}
			return true;
		}
		/*************************************************/
		// 縦書きにおける行順序チェック
		/*************************************************/
		private void chkLineOrder()
		{
			// Returns at once when the page has no valid horizontal line; otherwise each run of
			// consecutive valid vertical lines that chain by position is reversed when its first
			// line lies left of its last, so the run reads right to left.
			int i = 0;
			for(i=0;i< lines.Count;i++)
			{
				if (lines[i].isValidText && lines[i].isVertical == false)
				{
					break;
				}
			}
			if (i == lines.Count)
			{
				return;
			}
			for (i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText && lines[i].isVertical)
				{
					int st, ed;
					// The run is copied before reversing because the writes into lines would
					// otherwise overwrite entries still to be read.
					System.Collections.Generic.List<Line> orgLine = new System.Collections.Generic.List<Line>();
					ed = st = i;
					orgLine.Add(lines[i]);
					i++;
					for (; i < lines.Count; i++)
					{
						if (lines[i].isValidText == false || lines[i].isVertical == false)
						{
							break;
						}
						if (isSameTextBlock(ed, i, false) == false)
						{
							break;
						}
						orgLine.Add(lines[i]);
						ed = i;
					}
					if (orgLine[0].fullRect.X < orgLine[orgLine.Count - 1].fullRect.X)
					{
						for (int j = 0; j < orgLine.Count; j++)
						{
							lines[st + j] = orgLine[orgLine.Count - 1 - j];
							MyDebugOut("chkLineOrder: " + (ed - j).ToString() + " -> " + (st + j).ToString());
						}
					}
					orgLine.Clear();
				}
			}
		}
		/*************************************************/
		// ブロック追従順序チェック
		/*************************************************/
		private void chkLineOrder2()
		{
			// Rebuilds lines in reading order by repeated selection: vertical pages take the valid
			// vertical line with the largest right edge, horizontal pages the valid horizontal
			// line with the smallest top. When nothing qualifies sel stays 0, so qualifying lines
			// all come first and the remaining entries follow in their existing order.
			System.Collections.Generic.List<Line> orgLines = new System.Collections.Generic.List<Line>();
			if (isVertical)
			{
				while (true)
				{
					if (lines.Count == 0)
					{
						break;
					}
					int sel = 0;
					int curMax = 0;
					for (int i = 0; i < lines.Count; i++)
					{
						// The strict comparison keeps the earlier entry on a tie.
						if (lines[i].isValidText && lines[i].isVertical && curMax < lines[i].fullRect.Right)
						{
							sel = i;
							curMax = lines[i].fullRect.Right;
						}
					}
					orgLines.Add(lines[sel]);
					lines.RemoveAt(sel);
				}
			}
			else
			{
				while (true)
				{
					if (lines.Count == 0)
					{
						break;
					}
					int sel = 0;
					int curMin = pictSizeY;
					for (int i = 0; i < lines.Count; i++)
					{
						if (lines[i].isValidText && lines[i].isVertical == false && curMin > lines[i].fullRect.Y)
						{
							sel = i;
							curMin = lines[i].fullRect.Y;
						}
					}
					orgLines.Add(lines[sel]);
					lines.RemoveAt(sel);
				}

			}
			// The list object is replaced, so references to the old list held elsewhere no longer
			// see the changes.
			lines = orgLines;
			orgLines = null;
			for (int i = 0; i < lines.Count; i++)
			{
				MyDebugOut("chkLineOrder: L" + i.ToString() + "=" + lines[i].text);
			}
		}
		/*************************************************/
		// 二重登録行のチェック
		/*************************************************/
		private void chkDoubleCountText()
		{
			// Marks invalid any valid line whose box lies wholly inside another valid line's box,
			// then removes them. For two identical boxes the first marks the second, which is then
			// skipped as invalid, so exactly one survives.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText == false)
				{
					continue;
				}
				for (int j = 0; j < lines.Count; j++)
				{
					if (i == j)
					{
						continue;
					}
					if (lines[j].isValidText == false)
					{
						continue;
					}
					if (lines[i].fullRect.Contains(lines[j].fullRect))
					{
						MyDebugOut("ChkDoubleCountText : DelLine L=" + j.ToString() + ":" + lines[j].text);
						lines[j].isValidText = false;
					}
				}
			}
			updateLinesInfo();
		}
		/*************************************************/
		// 写真内の文字列除去
		/*************************************************/
		private void chkTextInPicture()
		{
			// Drops valid text lying wholly inside a picture area; pictures are never targets
			// because their isValidText is false.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isPicture == false)
				{
					continue;
				}
				for (int j = 0; j < lines.Count; j++)
				{
					if (lines[j].isValidText == false)
					{
						continue;
					}
					if(lines[i].fullRect.Contains(lines[j].fullRect))
					{
						MyDebugOut("ChkTextInPicture : DelLine L=" + j.ToString() + ":" + lines[j].text);
						lines[j].isValidText = false;
					}
				}
			}
			updateLinesInfo();
		}
		/*************************************************/
		// ページ番号行のチェック
		/*************************************************/
		private void chkPageNoText()
		{
			// Page-number removal runs only when enabled in the settings.
			if (config.isCheckPageNoText == false)
			{
				return;
			}
			// Only lines reaching into the top or bottom band of the page are candidates; e.g.
			// pictSizeY 2000 and pageNoCheckTh 5 give bands above 100 and below 1900.
			int topLimitPos = pictSizeY * config.pageNoCheckTh /100;
			int endLimitPos = pictSizeY * (100- config.pageNoCheckTh) / 100;
			int no_topLine = -1;
			int no_endLine = -1;
			// Picks the horizontal or single-character line reaching highest into the top band and
			// the one reaching lowest into the bottom band; each limit is tightened as it goes so
			// only the extreme line is kept.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText)
				{
					if (lines[i].isVertical == false || lines[i].text.Length == 1)
					{
						if (topLimitPos > lines[i].fullRect.Y)
						{
							topLimitPos = lines[i].fullRect.Y;
							no_topLine = i;
						}
						if (endLimitPos < lines[i].fullRect.Y + lines[i].fullRect.Height)
						{
							endLimitPos = lines[i].fullRect.Y + lines[i].fullRect.Height;
							no_endLine = i;
						}
					}
				}
			}
			for (int i = 0; i < 2; i++)
			{
				int chkLine;
				if (i == 0)
				{
					chkLine = no_topLine;
				}
				else
				{
					chkLine = no_endLine;
				}
				if (chkLine != -1)
				{
					int topBlock = chkLine;
					int endBlock = chkLine;
					// A candidate is removed when it forms a block by itself, or when its block is
					// exactly two adjacent mergeable lines, which are both removed; larger blocks
					// are treated as body text and kept.
					getLineBlock(ref topBlock, out endBlock, true);
					if (topBlock != endBlock)
					{
						if (System.Math.Abs(topBlock - endBlock) == 1)
						{
							if (isMergeable(topBlock, endBlock))
							{
								MyDebugOut("chkPageNoText DelLine" + i.ToString() + " L:" + topBlock.ToString() + "=" + lines[topBlock].text + " + L:" + endBlock.ToString() + "=" + lines[endBlock].text);
								lines[topBlock].isValidText = false;
								lines[endBlock].isValidText = false;
							}
						}
					}
					else
					{ 
						MyDebugOut("chkPageNoText DelLine L:" + chkLine.ToString() + "=" + lines[chkLine].text);
						lines[chkLine].isValidText = false;
					}
				}
			}
			updateLinesInfo();
		}
		/*************************************************/
		// 傾き角度取得
		/*************************************************/
		private void chkAngle()
		{
			// Finds the page tilt from the longest line whose first and last characters are offset
			// across the reading axis by at least length * tan(maxAngle), with maxAngle read as
			// radians by Math.Tan, then gives each line below the first line of its block a
			// correcting rotOfst.
			int maxSize = 0;
			int posOfst = 0;
			for (int i = 0; i < lines.Count; i++)
			{
				if(lines[i].isValidText)
				{
					if (lines[i].isVertical)
					{
						// For vertical lines the offset is the X shift from the first character to
						// the last; for horizontal lines the Y shift. E.g. a 1000-pixel line
						// drifting 20 pixels exceeds the limit 10 when maxAngle is 0.01.
						maxSize = lines[i].fullRect.Height;
						posOfst = lines[i].rect[0].X - lines[i].rect[lines[i].rect.Count - 1].X;
					}
					else
					{
						maxSize = lines[i].fullRect.Width;
						posOfst = lines[i].rect[lines[i].rect.Count - 1].Y - lines[i].rect[0].Y;
					}
					if ((System.Math.Abs(posOfst) < maxSize * System.Math.Tan(config.maxAngle)) == false)
					{
						if (angleLine < maxSize)
						{
							angleOfst = posOfst;
							angleLine = maxSize;
						}
					}
				}
			}
			MyDebugOut("chkAngle: tan= " + angleOfst.ToString() + "/" + angleLine.ToString());
			// With no tilted line found, every rotOfst stays 0.
			if (angleLine == 0)
			{
				return;
			}
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText)
				{
					int topBlock = i;
					int endBlock = i;
					bool IsVert = lines[i].isVertical;
					getLineBlock(ref topBlock, out endBlock);
					for (int j = topBlock+1; j <= endBlock; j++)
					{
						if (lines[j].isValidText)
						{
							if(IsVert)
							{ 
								// Offset grows with the distance from the block's first line; e.g.
								// 60 pixels away with a slope of 20/1000 gives 60 * 20 / 1000 = 1
								// after integer division.
								lines[j].rotOfst = (lines[topBlock].rect[0].X - lines[j].rect[0].X) * angleOfst / angleLine;
							}
							else
							{
								lines[j].rotOfst = (lines[topBlock].rect[0].Y - lines[j].rect[0].Y) * angleOfst / angleLine;
							}
							MyDebugOut("chkAngle: setOfst L:" + j.ToString() + " = " + lines[j].rotOfst.ToString() + " (Vertical=" + IsVert.ToString() + ")");
						}
					}
					// Jumps to the block end so each block is processed once from its first valid
					// line.
					i = endBlock;
				}
			}
		}
		/*************************************************/
		// 重なりルビ・文字のチェック(削除)
		/*************************************************/
		private void chkOverlapText_Del()
		{
			// Removes duplicate text in two stages: a whole line lying inside another line's box,
			// widened by a quarter character along the reading axis, is deleted; otherwise
			// identical overlapping characters are removed from the line with fewer characters.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText == false)
				{
					continue;
				}
				for (int j = i + 1; j < lines.Count; j++)
				{
					if (lines[j].isValidText)
					{
						if (lines[i].fullRect.IntersectsWith(lines[j].fullRect))
						{
							int inflateW = 0, inflateH = 0;
							if (lines[i].isVertical)
							{
								inflateH = lines[i].chHMax / 4;
							}
							else
							{
								inflateW = lines[i].chWMax / 4;
							}
							// After removing j, stepping i back and breaking makes the outer loop
							// scan the same line i again against the new list.
							if (System.Drawing.Rectangle.Inflate(lines[i].fullRect, inflateW, inflateH).Contains(lines[j].fullRect))
							{
								MyDebugOut("chkOverlapText_Del: RemoveLine=" + j.ToString());
								lines.RemoveAt(j);
								i--;
								break;
							}
							if (lines[j].isVertical)
							{
								inflateW = 0;
								inflateH = lines[j].chHMax / 4;
							}
							else
							{
								inflateW = lines[j].chWMax / 4;
								inflateH = 0;
							}
							// Removing i and stepping back makes the next iteration examine the
							// line that moved into slot i.
							if ( System.Drawing.Rectangle.Inflate(lines[j].fullRect, inflateW, inflateH).Contains( lines[i].fullRect) )
							{
								MyDebugOut("chkOverlapText_Del: RemoveLine=" + i.ToString());
								lines.RemoveAt(i);
								i--;
								break;
							}
							for (int k = 0; k < lines[i].rect.Count; k++)
							{
								for (int l = 0; l < lines[j].rect.Count; l++)
								{
									// Removing a character from line i shifts its boxes, and k--
									// can leave k at -1; breaking here lets the outer loop re-read
									// the corrected position.
									if( k<0 || k>= lines[i].rect.Count)
									{
										break;
									}
									if (lines[i].rect[k].IntersectsWith(lines[j].rect[l]))
									{
										if (lines[i].text.Substring(k, 1) == lines[j].text.Substring(l, 1))
										{
											System.Drawing.Rectangle cRect = lines[i].rect[k];
											cRect.Intersect(lines[j].rect[l]);
											// Characters count as the same glyph only when their
											// overlap is at least half the narrower box; e.g.
											// widths 30 and 28 overlapping by 16 pass, since 16 is
											// at least 14.
											if (cRect.Width >= System.Math.Min(lines[i].rect[k].Width, lines[j].rect[l].Width) / 2)
											{
												int chkLine = 0, chkPos = 0;
												// The character goes from the line with fewer boxes
												// (line i on a tie), and that line's index is
												// stepped back so the shifted character is not
												// skipped.
												if(lines[i].rect.Count>lines[j].rect.Count)
												{
													chkLine = j;
													chkPos = l;
													l--;
												}
												else
												{
													chkLine = i;
													chkPos = k;
													k--;
												}
												MyDebugOut("chkOverlapText_Del: RemoveChar=" + lines[chkLine].text.Substring(chkPos, 1) + "(" + chkPos + ") from L" + chkLine + "=" + lines[chkLine].text);
												removeChar(chkLine, chkPos);
												// A line reduced to one character has no direction
												// of its own left, so it takes the page direction.
												if (lines[chkLine].text.Length == 1)
												{
													MyDebugOut("chkOverlapText_Del: UpdateDir L=" + chkLine);
													lines[chkLine].isVertical = isVertical;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			updateLinesInfo();
		}
		/*************************************************/
		// 分割行の結合
		/*************************************************/
		private int chkMergeLine()
		{
			// Merges each valid non-picture line into the first other line it is mergeable with,
			// padding a gap between the two parts with full-width spaces; returns the number of
			// merges so execAnalyze can repeat until none happen.
			int mergecount = 0;
			for (int i = 0; i < lines.Count-1; i++)
			{
				if (lines[i].isPicture)
				{
					continue;
				}
				if (lines[i].isValidText == false)
				{
					continue;
				}
				for (int j = 0; j < lines.Count; j++)
				{
					if (i == j)
					{
						continue;
					}
					if (lines[j].isPicture)
					{
						continue;
					}
					if (lines[j].isValidText == false)
					{
						continue;
					}
					if (isMergeable(i, j) == false)
					{
						continue;
					}
					int up = -1;
					int dw = -1;
					// up is the part earlier along the reading axis; when the boxes overlap on
					// that axis neither branch applies and no padding is added.
					if (lines[i].isVertical)
					{
						if (lines[i].fullRect.Bottom < lines[j].fullRect.Y)
						{
							up = i;
							dw = j;
						}
						else if (lines[i].fullRect.Y > lines[j].fullRect.Bottom)
						{
							up = j;
							dw = i;
						}
						if (up != -1 && dw != -1)
						{
							// The gap unit is the larger character height, raised to half the
							// larger width when that is bigger; e.g. chHMax 10 and chWMax 30 give
							// 15.
							int chSize = System.Math.Max(lines[up].chHMax, lines[dw].chHMax);
							if (chSize < System.Math.Max(lines[up].chWMax, lines[dw].chWMax) /2)
							{
								chSize = System.Math.Max(lines[up].chWMax, lines[dw].chWMax) / 2;
							}
							// Each whole step of gap between the two parts becomes one full-width
							// space; e.g. a 95-pixel gap with chSize 30 gives 3 spaces.
							int spaceCnt = (lines[dw].fullRect.Y - lines[up].fullRect.Bottom) / chSize;
							int upX, dwX, CalX = 0;
							int upY, dwY, CalY = 0;
							upX = lines[up].fullRect.X;
							dwX = lines[dw].fullRect.X;
							if (spaceCnt != 0)
							{
								// The space boxes are spread evenly between the two parts; e.g.
								// parts at X 500 and 494 with three spaces step X by -2.
								CalX = (dwX - upX) / spaceCnt;
							}
							upY = lines[up].fullRect.Bottom;
							dwY = lines[dw].fullRect.Y;
							if (spaceCnt != 0)
							{
								CalY = (dwY - upY) / spaceCnt;
							}
							MyDebugOut("chkMergeLine: Add L" + up.ToString() + " = " + lines[up].rect[lines[up].rect.Count-1].ToString() + " + SP:" + spaceCnt.ToString());
							for (int k = 0; k < spaceCnt; k++)
							{
								lines[up].text += "　";
								lines[up].rect.Add(new System.Drawing.Rectangle(upX + CalX * k, upY + CalY * k, lines[i].fullRect.Width - (CalX * k), CalY) );
							}
						}
					}
					else
					{
						if (lines[i].fullRect.Right < lines[j].fullRect.X)
						{
							up = i;
							dw = j;
						}
						else if (lines[i].fullRect.X > lines[j].fullRect.Right)
						{
							up = j;
							dw = i;
						}
						if (up != -1 && dw != -1)
						{
							int chSize = System.Math.Max(lines[up].chWMax, lines[dw].chWMax);
							if (chSize < System.Math.Max(lines[up].chHMax, lines[dw].chHMax) / 2)
							{
								chSize = System.Math.Max(lines[up].chHMax, lines[dw].chHMax) / 2;
							}
							int spaceCnt = (lines[dw].fullRect.X - lines[up].fullRect.Right) / chSize;
							int upX, dwX, CalX = 0;
							int upY, dwY, CalY = 0;
							upX = lines[up].fullRect.Right;
							dwX = lines[dw].fullRect.X;
							if (spaceCnt != 0)
							{
								CalX = (dwX - upX) / spaceCnt;
							}
							upY = lines[up].fullRect.Y;
							dwY = lines[dw].fullRect.Y;
							if (spaceCnt != 0)
							{
								CalY = (dwY - upY) / spaceCnt;
							}
							MyDebugOut("chkMergeLine: Add L" + up.ToString() + " = " + lines[up].rect[lines[up].rect.Count-1].ToString() + " + SP:" + spaceCnt.ToString());
							for (int k = 0; k < spaceCnt; k++)
							{
								lines[up].text += "　";
								lines[up].rect.Add(new System.Drawing.Rectangle(upX + CalX * k, upY + CalY * k,  lines[up].fullRect. Height, CalX));
							}
						}
					}
					// mergeLine removes j, so stepping i back and breaking retries the merged line
					// against the rest.
					mergecount++;
					mergeLine(i, j);
					i--;
					break;
				}
			}
			return mergecount;
		}
		/*************************************************/
		// 行結合可能かどうかチェック
		/*************************************************/
		private bool isMergeable(int Line1,int Line2)
		{
			// Two valid lines of one direction are mergeable when their boxes overlap across the
			// reading axis by enough to be the same column or row.
			if (Line1 == Line2)
			{
				return false;
			}
			if (lines[Line1].isValidText == false || lines[Line2].isValidText == false)
			{
				return false;
			}
			if (lines[Line1].isVertical != lines[Line2].isVertical)
			{
				return false;
			}
			// Overlap across the axis is the sum of both widths minus the union width, which turns
			// negative when the boxes are apart.
			System.Drawing.Rectangle un = System.Drawing.Rectangle.Union(lines[Line1].fullRect, lines[Line2].fullRect);
			if (lines[Line1].isVertical)
			{
				// E.g. widths 30 and 28 at X 100 and 104 give a union of 32 and an overlap of 26;
				// with chWMax 30 and 28 the need is min(15, 28) = 15, so they merge.
				if ( (lines[Line1].fullRect.Width + lines[Line2].fullRect.Width - un.Width) >= System.Math.Min(System.Math.Max(lines[Line1].chWMax, lines[Line2].chWMax) / 2  , System.Math.Min(lines[Line1].chWMax , lines[Line2].chWMax) ) )
				{
					return true;
				}
			}
			else
			{
				if ((lines[Line1].fullRect.Height + lines[Line2].fullRect.Height - un.Height) >= System.Math.Min(System.Math.Max(lines[Line1].chHMax, lines[Line2].chHMax) / 2, System.Math.Min(lines[Line1].chHMax, lines[Line2].chHMax) ) )
				{
					return true;
				}
			}
			return false;
		}
		/*************************************************/
		// 行結合処理
		/*************************************************/
		private void mergeLine(int Line1, int Line2)
		{
			// Merges Line2 into Line1 and removes Line2, so every later index shifts down by one.
			// For text, the characters of both lines are combined like a merge of two sorted
			// lists; when either entry is not valid text, only the boxes are joined and the text
			// and character boxes become empty.
			Line newLine = new Line();
			newLine.rect.Clear();
			newLine.text = "";
			if (lines[Line1].isValidText && lines[Line2].isValidText)
			{
				bool isVert = lines[Line1].isVertical;
				int p1 = 0, p2 = 0;
				int charNum1 = lines[Line1].rect.Count;
				int charNum2 = lines[Line2].rect.Count;
				while ( true)
				{
					if (p1 >= charNum1 && p2 >= charNum2)
					{
						break;
					}
					if (p1>=charNum1)
					{
						newLine.rect.Add(lines[Line2].rect[p2]);
						newLine.text += lines[Line2].text.Substring(p2, 1);
						p2++;
						continue;
					}
					if (p2 >= charNum2)
					{
						newLine.rect.Add(lines[Line1].rect[p1]);
						newLine.text += lines[Line1].text.Substring(p1, 1);
						p1++;
						continue;
					}
					System.Drawing.Rectangle ir = System.Drawing.Rectangle.Intersect(lines[Line1].rect[p1] , lines[Line2].rect[p2]);
					// Non-overlapping characters are taken in reading order, the one nearer the
					// start first.
					if (ir.IsEmpty )
					{
						if (
							(isVert && lines[Line1].rect[p1].Y < lines[Line2].rect[p2].Y) ||
							(!isVert && lines[Line1].rect[p1].X < lines[Line2].rect[p2].X)
							)
						{
							newLine.rect.Add(lines[Line1].rect[p1]);
							newLine.text += lines[Line1].text.Substring(p1, 1);
							p1++;
						}
						else
						{
							newLine.rect.Add(lines[Line2].rect[p2]);
							newLine.text += lines[Line2].text.Substring(p2, 1);
							p2++;
						}
						continue;
					}
					// Overlapping characters are one glyph read twice; a space loses to a real
					// character, otherwise the larger box along the reading axis wins, and both
					// positions advance.
					if (lines[Line1].text.Substring(p1, 1) == " " || lines[Line1].text.Substring(p1, 1) == "　")
					{
						newLine.rect.Add(lines[Line2].rect[p2]);
						newLine.text += lines[Line2].text.Substring(p2, 1);
					}
					else if (lines[Line2].text.Substring(p2, 1) == " " || lines[Line2].text.Substring(p2, 1) == "　")
					{
						newLine.rect.Add(lines[Line1].rect[p1]);
						newLine.text += lines[Line1].text.Substring(p1, 1);
					}
					else
					{
						if (
							(isVert && lines[Line1].rect[p1].Height >= lines[Line2].rect[p2].Height) ||
							(!isVert && lines[Line1].rect[p1].Width >= lines[Line2].rect[p2].Width)
							)
						{
							newLine.rect.Add(lines[Line1].rect[p1]);
							newLine.text += lines[Line1].text.Substring(p1, 1);
						}
						else
						{
							newLine.rect.Add(lines[Line2].rect[p2]);
							newLine.text += lines[Line2].text.Substring(p2, 1);
						}
					}
					p1++;
					p2++;
				}
				MyDebugOut("mergeLine T: " + Line1.ToString() + "[" + lines[Line1].text + "] + " + Line2.ToString() + "[" + lines[Line2].text + "] = [" + newLine.text + "]" );
			}
			else
			{
				MyDebugOut("mergeLine P: " + Line1.ToString() + lines[Line1].fullRect.ToString() + " + " + Line2.ToString() + lines[Line2].fullRect.ToString());
			}
			// The merged line keeps the union box and the larger character sizes of the two.
			lines[Line1].rect = newLine.rect;
			lines[Line1].text = newLine.text;
			lines[Line1].fullRect = System.Drawing.Rectangle.Union(lines[Line1].fullRect, lines[Line2].fullRect);
			lines[Line1].chWMax = System.Math.Max(lines[Line1].chWMax, lines[Line2].chWMax);
			lines[Line1].chHMax = System.Math.Max(lines[Line1].chHMax, lines[Line2].chHMax);
			lines.RemoveAt(Line2);
		}
		/*************************************************/
		// 行中の文字を除去
		/*************************************************/
		private void removeChar(int line,int pos)
		{
			// Removes the character and its box at pos from a valid line and recomputes fullRect
			// from the remaining boxes; the stored character sizes are kept as they were.
			if (lines[line].isValidText == false)
			{
				return;
			}
			lines[line].text = lines[line].text.Remove(pos, 1);
			lines[line].rect.RemoveAt(pos);
			// Removing the last character marks the line invalid with an empty box so
			// updateLinesInfo can drop it.
			if (lines[line].rect.Count == 0)
			{
				lines[line].isValidText = false;
				lines[line].fullRect = new System.Drawing.Rectangle(0, 0, 0, 0);
				return;
			}
			for (int i = 0; i < lines[line].rect.Count; i++)
			{
				if (i == 0)
				{
					lines[line].fullRect = lines[line].rect[0];
				}
				else
				{
					lines[line].fullRect = System.Drawing.Rectangle.Union(lines[line].fullRect, lines[line].rect[i]);
				}
			}
		}
		/*************************************************/
		// ルビチェック
		/*************************************************/
		private void chkRubiText()
		{
			// Detects ruby: a line whose box, moved half a character left (vertical) or down
			// (horizontal), hits a same-direction line with clearly larger characters and lies
			// within that line's span plus one character is removed.
			for (int nowLine = 0; nowLine < lines.Count; nowLine++)
			{
				if (lines[nowLine].isPicture)
				{
					continue;
				}
				if (lines[nowLine].isValidText == false)
				{
					continue;
				}
				// Rectangle is a value type, so basRect can be offset without moving the line's
				// own box.
				System.Drawing.Rectangle basRect = System.Drawing.Rectangle.Inflate(lines[nowLine].fullRect, 0, 0);
				if (lines[nowLine].isVertical)
				{
					basRect.Offset((lines[nowLine].chWMax / 2) * -1, 0);
				}
				else
				{
					basRect.Offset(0, lines[nowLine].chHMax / 2);
				}
				for (int j = 0; j < lines.Count; j++)
				{
					if (j == nowLine)
					{
						continue;
					}
					if (lines[j].isPicture)
					{
						continue;
					}
					if (lines[j].isValidText == false)
					{
						continue;
					}
					if (lines[nowLine].isVertical != lines[j].isVertical)
					{
						continue;
					}
					if (basRect.IntersectsWith(lines[j].fullRect))
					{
						if (lines[nowLine].isVertical)
						{
							int MaxCh = System.Math.Max(lines[j].chHMax, lines[j].chWMax);
							// Ruby must be at most rubiSizeTh percent of the other line's
							// character size; e.g. with 60 percent against chWMax 40, its chWMax
							// may be at most 24.
							if (lines[nowLine].chWMax <= lines[j].chWMax * config.rubiSizeTh /100)
							{
								if (lines[nowLine].fullRect.Y > lines[j].fullRect.Y - MaxCh &&
									lines[nowLine].fullRect.Y + lines[nowLine].fullRect.Height < lines[j].fullRect.Y + lines[j].fullRect.Height + MaxCh)
								{
									MyDebugOut("chkRubiText: Detect L=" + nowLine.ToString() + " / Text=" + lines[nowLine].text);
									// Stepping nowLine back after removing makes the loop examine
									// the line that moved into this slot.
									lines.RemoveAt(nowLine);
									nowLine--;
									break;
								}
							}
						}
						else
						{
							int MaxCh = System.Math.Max(lines[j].chHMax, lines[j].chWMax);
							if (lines[nowLine].chHMax <= lines[j].chHMax * config.rubiSizeTh / 100)
							{
								if (lines[nowLine].fullRect.X > lines[j].fullRect.X - MaxCh &&
									lines[nowLine].fullRect.X + lines[nowLine].fullRect.Width < lines[j].fullRect.X + lines[j].fullRect.Width + MaxCh)
								{
									MyDebugOut("chkRubiText: Detect L=" + nowLine.ToString() + " / Text=" + lines[nowLine].text);
									lines.RemoveAt(nowLine);
									nowLine--;
									break;
								}
							}
						}
					}
				}
			}
		}
		/*************************************************/
		// 重なりルビ・文字の埋め込み
		/*************************************************/
		private void chkOverlapText_Fill()
		{
			// Moves characters from short or cross-direction lines into full-width spaces of an
			// overlapping line, then removes them from the short line. Page-direction lines with
			// more than three boxes are never donors.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText == false)
				{
					continue;
				}
				if (isVertical == lines[i].isVertical && lines[i].rect.Count > 3 )
				{
					continue;
				}
				for (int j = 0; j < lines.Count; j++)
				{
					if (lines[j].isValidText == false || i == j)
					{
						continue;
					}
					if (lines[i].fullRect.IntersectsWith(lines[j].fullRect))
					{ 
						for (int k = 0; k < lines[i].rect.Count; k++)
						{
							for (int l = 0; l < lines[j].rect.Count; l++)
							{
								// removeChar shifts line i, so k is re-checked before each use;
								// k-- makes the outer loop retry the same position.
								if (k < 0 || k >= lines[i].rect.Count)
								{
									break;
								}
								if (lines[i].rect[k].IntersectsWith(lines[j].rect[l]))
								{
									if (lines[j].text.Substring(l, 1) == "　")
									{
										// Replaces only the space character; the receiving line
										// keeps its own box for that position.
										lines[j].text = lines[j].text.Remove(l , 1).Insert(l, lines[i].text.Substring(k, 1));
										MyDebugOut("chkOverlapText_Fill: L=" + i.ToString() + " Blank=" + lines[i].text.Substring(k, 1) );
										removeChar( i, k);
										k--;
										if (lines[i].text.Length == 1 )
										{
											MyDebugOut("chkOverlapText_Fill: UpdateDir L=" + i.ToString() );
											lines[i].isVertical = isVertical;
											break;
										}
										break;
									}
								}
							}
						}
					}
				}
			}
			updateLinesInfo();
		}
		/*************************************************/
		// 範囲内の写真情報の作成
		/*************************************************/
		private void makePicture()
		{
			// Turns non-text content into saved images in stages: isolated single characters
			// become pictures, non-text areas are joined while no text lies between them, text
			// inside an area is dropped, and each area large enough is saved. With no text left,
			// the whole page becomes one picture.
			int imageNum = 0;
			int chWMax = 0;
			int chHMax = 0;
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText)
				{
					if (chWMax < lines[i].chWMax)
					{
						chWMax = lines[i].chWMax;
					}
					if (chHMax < lines[i].chHMax)
					{
						chHMax = lines[i].chHMax;
					}
				}
			}
			// A single character with no page-direction text within one largest character size
			// around it, and larger than pictCharMinSizeTh in both dimensions, is flipped to the
			// cross direction so the next stage converts it.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText == false)
				{
					continue;
				}
				if (lines[i].text.Length != 1)
				{
					continue;
				}
				{
					System.Drawing.Rectangle envRect = System.Drawing.Rectangle.Inflate(lines[i].fullRect ,chWMax,chHMax);
					int j = 0;
					for (j = 0; j < lines.Count; j++)
					{
						if (lines[j].isValidText == false)
						{
							continue;
						}
						if (lines[j].isVertical != isVertical)
						{
							continue;
						}
						if (j == i)
						{
							continue;
						}
						if( envRect.IntersectsWith(lines[j].fullRect) )
						{
							break;
						}
					}
					if (j == lines.Count)
					{
						if (config.pictCharMinSizeTh < lines[i].fullRect.Width && config.pictCharMinSizeTh < lines[i].fullRect.Height)
						{
							MyDebugOut("makePicture : SingleChar L=" + i.ToString() + " : " + lines[i].text);
							lines[i].isVertical = !isVertical;
						}
					}
				}
			}
			// Every invalid entry and every line not in the page direction becomes a picture area
			// with no text or character boxes.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText == false || lines[i].isVertical != isVertical)
				{
					lines[i].isValidText = false;
					lines[i].isPicture = true;
					lines[i].text = "";
					lines[i].rect.Clear();
				}
			}
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText)
				{
					continue;
				}
				for (int j = i + 1; j < lines.Count; j++)
				{
					if (lines[j].isValidText)
					{
						continue;
					}
					// Two areas are joined only when their union covers no remaining valid text
					// line.
					System.Drawing.Rectangle finRect = System.Drawing.Rectangle.Union(lines[i].fullRect, lines[j].fullRect );
					// 連結領域に領域外文字があったらダメ
					bool flg = true;
					for (int k = 0; k < lines.Count; k++)
					{
						if (lines[k].isValidText && k != i && k != j )
						{
							if (finRect.IntersectsWith(lines[k].fullRect))
							{
								flg = false;
								break;
							}
						}
					}
					if (flg)
					{
						MyDebugOut("makePicture : Merge L" + i.ToString() + lines[i].fullRect.ToString() + " <- L" + j.ToString() + lines[j].fullRect.ToString() + " :" + lines[j].text);
						mergeLine(i, j);
						// mergeLine removed j, so j is stepped back to read the entry that moved
						// into its slot.
						j--;
					}
				}
			}
			// Joined areas can newly overlap others, so overlapping areas are merged repeatedly
			// until a full pass merges none.
			int chkOvRlineCNT = 0;
			do
			{
				chkOvRlineCNT = 0;
				for (int i = 0; i < lines.Count; i++)
				{
					if (lines[i].isValidText)
					{
						continue;
					}
					for (int j = i + 1; j < lines.Count; j++)
					{
						if (lines[j].isValidText)
						{
							continue;
						}
						if (lines[i].fullRect.IntersectsWith(lines[j].fullRect))
						{
							MyDebugOut("makePicture : OverLap L" + i.ToString() + lines[i].fullRect.ToString() + " <- L" + j.ToString() + lines[j].fullRect.ToString());
							mergeLine(i, j);
							j--;
							chkOvRlineCNT++;
						}
					}
				}
			} while (chkOvRlineCNT != 0);
			// Text wholly inside an area is marked invalid and is removed by updateLinesInfo at
			// the end.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText == false)
				{
					continue;
				}
				for (int j = 0; j < lines.Count; j++)
				{
					if (lines[j].isValidText)
					{
						continue;
					}
					if (lines[j].fullRect.Contains(lines[i].fullRect))
					{
						MyDebugOut("makePicture : TextIn L" + i.ToString() + lines[i].fullRect.ToString() + " in L" + j.ToString() + lines[j].fullRect.ToString() );
						lines[i].isValidText = false;
						break;
					}
				}
			}
			// Counts remaining text lines and collects the union of all areas; a zero width marks
			// the union as still empty.
			int textLine = 0;
			System.Drawing.Rectangle noTextRect = new System.Drawing.Rectangle(0, 0, 0, 0);
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText)
				{
					textLine++;
					continue;
				}
				if (noTextRect.Width == 0 )
				{
					noTextRect = lines[i].fullRect;
				}
				else
				{
					noTextRect = System.Drawing.Rectangle.Union(noTextRect , lines[i].fullRect);
				}
			}
			// With no text left the whole page becomes one image, trimmed of its empty margins and
			// then widened to cover every picture area found, if any.
			if (textLine == 0)
			{
				lines.Clear();
				System.Drawing.Rectangle oneRect = new System.Drawing.Rectangle(0, 0, pictSizeX, pictSizeY);
				subShrinkPict(ref oneRect, 5);
				if (noTextRect.Width != 0)
				{
					oneRect = System.Drawing.Rectangle.Union(oneRect, noTextRect);
				}
				// imageNum numbers the images of this page from 0; the rectangle is passed by
				// reference to saveImage.
				string saveImgPath = config.saveImage(inFile, ref oneRect, imageNum++);
				Line addpict = new Line();
				addpict.isPicture = true;
				addpict.isValidText = false;
				addpict.imgPath = saveImgPath;
				addpict.fullRect = oneRect;
				MyDebugOut("makePicture : AddFullPict as L=" + lines.Count.ToString());
				lines.Add(addpict);
			}
			else
			{
				for (int i = 0; i < lines.Count; i++)
				{
					if (lines[i].isPicture)
					{
						// Areas not wider and taller than pictImageMinSizeTh percent of the page
						// lose isPicture and are removed; e.g. on a page 1600 wide with 10
						// percent, the width must exceed 160.
						if (lines[i].fullRect.Width > pictSizeX * config.pictImageMinSizeTh /100 && lines[i].fullRect.Height > pictSizeY * config.pictImageMinSizeTh /100)
						{
							string saveImgPath = config.saveImage(inFile, ref lines[i].fullRect, imageNum++);
							lines[i].imgPath = saveImgPath;
							MyDebugOut("makePicture : savePict as L=" + i.ToString() + " rect=" + lines[i].fullRect.ToString());
						}
						else
						{
							lines[i].isPicture = false;
							MyDebugOut("makePicture : DELETE(too small) L=" + i.ToString() + " rect=" + lines[i].fullRect.ToString());
						}
					}
				}
			}
			updateLinesInfo();
		}
		/*************************************************/
		// 写真情報の不要部分の切り取り
		/*************************************************/
		private void subShrinkPict(ref System.Drawing.Rectangle rect, int mergin)
		{
			// Trims empty margins from a rectangle that starts as the whole page: each side moves
			// inward one column or row at a time while that column or row is at or below the noise
			// level, then steps back out by mergin, clamped to the page.
			if (linePixX==null || linePixY==null)
			{
				return;
			}
			// Noise is pictNoizeTh per thousand of the other dimension, because column counts are
			// compared with a height-based limit; e.g. pictSizeY 2000 and 5 give noizeY 10.
			int noizeX = pictSizeX * config.pictNoizeTh / 1000;
			int noizeY = pictSizeY * config.pictNoizeTh / 1000;
			// Each side may move in at most pictShrinkMax percent of the page; e.g. 20 percent of
			// a 1000-pixel width limits the left scan to 200 columns.
			int limit = pictSizeX * config.pictShrinkMax / 100;
			if (limit > pictSizeX - mergin)
			{
				limit = pictSizeX - mergin;
			}
			// E.g. with the first column above noise at x = 40 and mergin 5, X becomes 40 and then
			// steps back to 35, with the width reduced by 35.
			for (int i = 0; i < limit; i++)
			{
				if (linePixX[i] > noizeY)
				{
					if (rect.X > mergin)
					{
						rect.Width += mergin;
						rect.X -= mergin;
					}
					else
					{
						rect.Width += rect.X;
						rect.X = 0;
					}
					break;
				}
				rect.X++;
				rect.Width--;
			}
			// The right scan stops before the left edge plus mergin, so the two sides cannot
			// cross.
			limit = pictSizeX * (100 - config.pictShrinkMax) / 100;
			if (limit < rect.X + mergin)
			{
				limit = rect.X + mergin;
			}
			for (int i = pictSizeX - 1; i >= limit; i--)
			{
				if (linePixX[i] > noizeY)
				{
					if (pictSizeX - rect.X - rect.Width > mergin)
					{
						rect.Width += mergin;
					}
					else
					{
						rect.Width = pictSizeX - rect.X;
					}
					break;
				}
				rect.Width--;
			}
			// Rows are handled the same way as columns, compared against the width-based noise
			// limit.
			limit = pictSizeY * config.pictShrinkMax / 100;
			if (limit > pictSizeY - mergin)
			{
				limit = pictSizeY - mergin;
			}
			for (int i = 0; i < limit; i++)
			{
				if (linePixY[i] > noizeX)
				{
					if (rect.Y > mergin)
					{
						rect.Height += mergin;
						rect.Y -= mergin;
					}
					else
					{
						rect.Height += rect.Y;
						rect.Y = 0;
					}
					break;
				}
				rect.Y++;
				rect.Height--;
			}
			limit = pictSizeY * (100 - config.pictShrinkMax) / 100;
			if (limit < rect.Y + mergin)
			{
				limit = rect.Y + mergin;
			}
			for (int i = pictSizeY - 1; i >= limit; i--)
			{
				if (linePixY[i] > noizeX)
				{
					if (pictSizeY - rect.Y - rect.Height > mergin)
					{
						rect.Height += mergin;
					}
					else
					{
						rect.Height = pictSizeY - rect.Y;
					}
					break;
				}
				rect.Height--;
			}
		}
		private void subExpandPict(ref System.Drawing.Rectangle rect , bool isVertical)
		{
			// Grows a rectangle outward along one axis, one row or column at a time, while the
			// next one holds at least the noise level and the grown rectangle touches no valid
			// text; the step that hits text is undone.
			if (linePixX == null || linePixY == null)
			{
				return;
			}
			int noizeX = pictSizeX * config.pictNoizeTh / 1000;
			int noizeY = pictSizeY * config.pictNoizeTh / 1000;
			if (isVertical)
			{
				for (int i = rect.Y - 1; i >= 0; i--)
				{
					if (linePixY[i] < noizeX)	{break;}
					rect.Y--;
					rect.Height++;
					if (subIsNotOverLapText(rect) == false)
					{
						rect.Y++;
						rect.Height--;
						break;
					}
				}
				for (int i = rect.Y + rect.Height + 1; i <= pictSizeY; i++)
				{
					if (linePixY[i] < noizeX)	{break;}
					rect.Height++;
					if (subIsNotOverLapText(rect) == false)
					{
						rect.Height--;
						break;
					}
				}
			}
			else
			{
				for (int i = rect.X - 1; i >= 0; i--)
				{
					if (linePixX[i] < noizeY)	{break;}
					rect.X--;
					rect.Width++;
					if (subIsNotOverLapText(rect) == false)
					{
						rect.X++;
						rect.Width--;
						break;
					}
				}
				for (int i = rect.X + rect.Width + 1; i <= pictSizeX; i++)
				{
					if (linePixX[i] < noizeY)	{break;}
					rect.Width++;
					if (subIsNotOverLapText(rect) == false)
					{
						rect.Width--;
						break;
					}
				}
			}
		}
		private bool subIsNotOverLapText(System.Drawing.Rectangle rect)
		{
			// True when the rectangle touches no valid text line; pictures are not checked.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText && rect.IntersectsWith(lines[i].fullRect))
				{
					return false;
				}
			}
			return true;
		}
		/*************************************************/
		// ブロック順序チェック
		/*************************************************/
		private void chkBlockOrder()
		{
			// Reorders the page by blocks: each text block (found without the size check) and each
			// picture becomes a TextBlock with a bounding box; blocks are picked one at a time and
			// their lines appended in their existing order.
			System.Collections.Generic.List<TextBlock>blockList = new System.Collections.Generic.List<TextBlock>();
			for(int i=0;i< lines.Count;i++)
			{
				int start = i, end=i;
				if (lines[i].isValidText)
				{
					getLineBlock(ref start, out end ,false);
					TextBlock addLine = new TextBlock();
					addLine.startline = start;
					addLine.endline = end;
					addLine.isVert = lines[i].isVertical;
					for (int j = start; j <= end; j++)
					{
						if (addLine.minX > lines[j].fullRect.X)
						{
							addLine.minX = lines[j].fullRect.X;
						}
						if (addLine.minY > lines[j].fullRect.Y)
						{
							addLine.minY = lines[j].fullRect.Y;
						}
						if (addLine.maxX < lines[j].fullRect.X + lines[j].fullRect.Width)
						{
							addLine.maxX = lines[j].fullRect.X + lines[j].fullRect.Width;
						}
						if (addLine.maxY < lines[j].fullRect.Y + lines[j].fullRect.Height)
						{
							addLine.maxY = lines[j].fullRect.Y + lines[j].fullRect.Height;
						}
					}
					MyDebugOut("chkBlockOrder: Org[" + blockList.Count + "] = Line:" + addLine.startline + "-" + addLine.endline + " :Text" );
					blockList.Add(addLine);
					// Skipping to the block end means each text block is recorded once, from its
					// first valid line.
					i = end;
				}
				else if (lines[i].isPicture)
				{   
					TextBlock addLine = new TextBlock();
					addLine.startline = start;
					addLine.endline = end;
					addLine.minX = lines[i].fullRect.X;
					addLine.maxX = lines[i].fullRect.X + lines[i].fullRect.Width;
					addLine.minY = lines[i].fullRect.Y;
					addLine.maxY = lines[i].fullRect.Y + lines[i].fullRect.Height;
					MyDebugOut("chkBlockOrder: Org[" + blockList.Count + "] = Img :" + addLine.startline + " :Pict");
					blockList.Add(addLine);
				}
			}
			MyDebugOut("chkBlockOrder: BlockNum=" + blockList.Count);
			System.Collections.Generic.List<Line> newList = new System.Collections.Generic.List<Line>();
			// Each cycle picks one unchecked block, so the loop runs once per block.
			for (int cycle = 0; cycle < blockList.Count; cycle++)
			{
				int selBlock;
				if (isVertical)
				{
					// Vertical pages start from the block reaching furthest right, then prefer any
					// unchecked block reaching right of its left edge and starting higher; e.g. a
					// block with maxX 1300 and minY 100 beats one with minX 1200 and minY 600. The
					// last such block in list order wins.
					int maxPos =0;
					int maxind = -1;
					for (int i = 0; i < blockList.Count; i++)
					{
						if (blockList[i].isChecked == false)
						{
							if (maxPos < blockList[i].maxX)
							{
								maxPos = blockList[i].maxX;
								maxind = i;
							}
						}
					}
					selBlock = maxind;
					for (int i = 0; i < blockList.Count; i++)
					{
						if (blockList[i].isChecked == false)
						{
							if (i != maxind)
							{
								if (blockList[maxind].minX < blockList[i].maxX && blockList[maxind].minY > blockList[i].minY)
								{
									selBlock = i;
								}
							}
						}
					}
					
				}
				else
				{
					// Horizontal pages start from the topmost block, then prefer any unchecked
					// block starting above its bottom and further left.
					int minPos = 65535;
					int minind = -1;
					for (int i = 0; i < blockList.Count; i++)
					{
						if (blockList[i].isChecked == false)
						{
							if (minPos > blockList[i].minY)
							{
								minPos = blockList[i].minY;
								minind = i;
							}
						}
					}
					selBlock = minind;
					for (int i = 0; i < blockList.Count; i++)
					{
						if (blockList[i].isChecked == false)
						{
							if (i != minind)
							{
								if (blockList[minind].maxY > blockList[i].minY && blockList[minind].minX > blockList[i].minX  )
								{
									selBlock = i;
								}
							}
						}
					}
				}
				MyDebugOut("chkBlockOrder: Order[" + cycle +"] = Line:" + blockList[selBlock].startline + "-" + blockList[selBlock].endline + " / Pos X=" + blockList[selBlock].minX + "," + blockList[selBlock].maxX + " Y=" + blockList[selBlock].minY + "," + blockList[selBlock].maxY);
				for (int i = blockList[selBlock].startline; i <= blockList[selBlock].endline; i++)
				{
					newList.Add(lines[i]);
				}
				blockList[selBlock].isChecked = true;
			}
			// Lines that belong to no block are not copied, so the new list holds only block
			// members.
			lines = newList;
		}
		/*************************************************/
		// ブロック・行順序チェック
		/*************************************************/
		private void chkTopDown()
		{
			// Scores each line for paragraph start: within a block, a line whose first character
			// sits level with the earliest start loses 3, and each of the next three gaps lying
			// more than 3/4 of a character beyond the earliest position gains 1; a total of 2 or
			// more marks a new paragraph.
			int[] rank = new int[lines.Count];
			int[] flg = new int[lines.Count];
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText == false)
				{
					continue;
				}
				int start = i, end = i;
				getLineBlock(ref start, out end ,true);
				int MaxCh = 0;
				// ブロック内の最大文字サイズを取得
				for (int j = start; j <= end; j++)
				{
					if (isVertical)
					{
						if (MaxCh < lines[j].chHMax)
						{
							MaxCh = lines[j].chHMax;
						}
					}
					else
					{
						if (MaxCh < lines[j].chWMax)
						{
							MaxCh = lines[j].chWMax;
						}

					}
				}
				MyDebugOut("chkTopDown: Block Start=" + start + " / End=" + end + " / MaxCh=" + MaxCh);
				// 先頭から比較していく
				for (int charNo = 0; charNo < 4; charNo++)
				{
					// topPos is the earliest corrected start of character charNo among unflagged
					// lines; a line is flagged for good once a full-width space appears in its
					// first characters or two neighbouring characters span less than MaxCh.
					int topPos = 65535;
					int calPos;
					int topLine = -1;
					for (int j = start; j <= end; j++)
					{
						if (lines[j].isValidText)
						{
							if (lines[j].rect.Count <= charNo)
							{
								continue;
							}
							if (lines[j].text.Length <= charNo)
							{
								continue;
							}
							for (int l = 0; l <= charNo; l++)
							{
								if (lines[j].text.Substring(l, 1) == "　")
								{
									flg[j] = 1;
									break;
								}
							}
							if (flg[j] == 1)
							{
								continue;
							}
							if (isVertical)
							{
								if (charNo != 0 && System.Drawing.Rectangle.Union(lines[j].rect[charNo], lines[j].rect[charNo - 1]).Height < MaxCh )
								{
									flg[j] = 1;
									continue;
								}
								calPos = lines[j].rect[charNo].Y +  lines[j].rotOfst;
							}
							else
							{
								if (charNo != 0 && System.Drawing.Rectangle.Union(lines[j].rect[charNo], lines[j].rect[charNo - 1]).Width < MaxCh )
								{
									flg[j] = 1;
									continue;
								}
								calPos = lines[j].rect[charNo].X +  lines[j].rotOfst;
							}
							if (topPos > calPos)
							{
								topPos = calPos;
								topLine = j;
							}
						}
					}
					if (topLine != -1)
					{
						MyDebugOut("chkTopDown: BaseChk Ch=" + charNo + "/topLine=" + topLine + "(" + topPos + ") :" + lines[topLine].text);
						// The penalty applies to every valid line of the block, flagged or not,
						// when its first character lies less than half a character from topPos.
						if (charNo == 0)
						{
							for (int j = start; j <= end; j++)
							{
								if (lines[j].isValidText)
								{
									if (isVertical)
									{
										if (lines[j].rect[0].Y +  lines[j].rotOfst - topPos < MaxCh / 2)
										{
											rank[j] -= 3;
											MyDebugOut("chkTopDown: Reject by 1stCh L=" + j);
										}
									}
									else
									{
										if (lines[j].rect[0].X +  lines[j].rotOfst - topPos < MaxCh / 2)
										{
											rank[j] -= 3;
											MyDebugOut("chkTopDown: Reject by 1stCh L=" + j);
										}
									}
								}
							}
						}
						else
						{
							// E.g. MaxCh 40, a flush line with characters at Y 100, 140, 180, 220
							// and an indented one at 140, 180, 220, 260: at charNo 1 topPos is 140
							// and the indented line's midpoint 180 lies 40 beyond it, more than
							// 30, so it gains 1, and likewise at charNo 2 and 3.
							for (int j = start; j <= end; j++)
							{
								if (lines[j].isValidText)
								{
									if (lines[j].rect.Count <= charNo)
									{
										continue;
									}
									if (lines[j].text.Length <= charNo)
									{
										continue;
									}
									if (isVertical)
									{
										int prevEndPos = (lines[j].rect[charNo - 1].Y + lines[j].rect[charNo - 1].Height);
										calPos = (lines[j].rect[charNo].Y + prevEndPos) / 2;
										if (calPos +  lines[j].rotOfst - topPos > MaxCh * 3 / 4)
										{
											rank[j]++;
										}
									}
									else
									{
										int prevEndPos = (lines[j].rect[charNo - 1].X + lines[j].rect[charNo - 1].Width);
										calPos = (lines[j].rect[charNo].X + prevEndPos) / 2;
										if (calPos +  lines[j].rotOfst - topPos > MaxCh * 3 / 4)
										{
											rank[j]++;
										}
									}
								}
							}
						}
					}
				}
				// Skipping to the block end scores each block once.
				i = end;
			}
			// rank is indexed like lines, so this reads the scores of the same entries.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText)
				{
					MyDebugOut("chkTopDown: L:" + i + " rank=" + rank[i]);
					if (rank[i] >= 2)
					{
						lines[i].isNewParagraph = true;
					}
				}
			}
		}
		/*************************************************/
		// 空白行の対応チェック
		/*************************************************/
		private void chkBlankLine()
		{
			// Sets isNextLineBlank when the space after a valid line is wider than blankLineTh
			// percent of the smaller character size, measured to the next valid line or, for the
			// last one, to the page edge.
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText == false)
				{
					continue;
				}
				if (i + 1 < lines.Count)
				{
					if (lines[i+1].isPicture)
					{
						if (isVertical)
						{
							// Before a picture the gap must exceed the line's own thickness across
							// the reading axis.
							if (lines[i].fullRect.X - lines[i + 1].fullRect.Right > lines[i].fullRect.Width)
							{
								MyDebugOut("chkBlankLine: NEED   L=" + i + " (next:Pict)");
								lines[i].isNextLineBlank = true;
							}
							else
							{
								MyDebugOut("chkBlankLine: NoNeed L=" + i + " (next:Pict)");
							}
						}
						else
						{
							if (lines[i+1].fullRect.Y - lines[i].fullRect.Bottom > lines[i].fullRect.Height)
							{
								MyDebugOut("chkBlankLine: NEED   L=" + i + " (next:Pict)");
								lines[i].isNextLineBlank = true;
							}
							else
							{
								MyDebugOut("chkBlankLine: NoNeed L=" + i + " (next:Pict)");
							}
						}
						continue;
					}
				}
				int j = i+1;
				// 次の有効行を取得
				for (; j < lines.Count; j++)
				{
					if (lines[j].isValidText)
					{
						break;
					}
				}
				int reTop, reEnd;
				reTop = reEnd = i;
				getLineBlock(ref reTop, out reEnd , true);
				int lineSpace;
				int chkCh;
				// The last text line measures the space left to the page end, less the page's
				// leading margin capped at blankEndTh percent; e.g. pictSizeY 2000, dataYmin 150
				// and 5 percent give a margin of 100, so a line ending at 1700 has a space of 200.
				if (j == lines.Count)
				{
					// 行間取得(最終行)
					if (lines[i].isVertical)
					{
						lineSpace = pictSizeX - dataXmax;
						if (lineSpace > pictSizeX * config.blankEndTh / 100)
						{
							lineSpace = pictSizeX * config.blankEndTh / 100;
						}
						lineSpace = lines[i].fullRect.X - lineSpace;
						chkCh = lines[i].chWMax;
					}
					else
					{
						lineSpace = dataYmin;
						if (lineSpace > pictSizeY * config.blankEndTh / 100)
						{
							lineSpace = pictSizeY * config.blankEndTh / 100;
						}
						lineSpace = pictSizeY - ( ( lines[i].fullRect.Y + lines[i].fullRect.Height) + lineSpace ) ;
						chkCh = lines[i].chHMax;
					}
				}
				else
				{
					// 行間取得
					if (lines[i].isVertical)
					{
						// Between lines the space is the gap between their first characters across
						// the reading axis.
						lineSpace = lines[i].rect[0].X - lines[j].rect[0].X - lines[j].rect[0].Width;
						chkCh = System.Math.Min(lines[i].chWMax, lines[j].chWMax);
					}
					else
					{
						lineSpace = lines[j].rect[0].Y - lines[i].rect[0].Y - lines[i].rect[0].Height;
						chkCh = System.Math.Min(lines[i].chHMax ,lines[j].chHMax);
					}
				}
				// E.g. a character size of 40 with blankLineTh 150 needs a space above 60.
				if (lineSpace > chkCh * config.blankLineTh / 100)
				{
					lines[i].isNextLineBlank = true;
					MyDebugOut("chkBlankLine: NEED   L=" + i + "/Space=" + lineSpace + "/ChSize=" + chkCh + "/Blk=" + reTop + "-" + reEnd);
				}
				else
				{
					MyDebugOut("chkBlankLine: NoNeed L=" + i + "/Space=" + lineSpace + "/ChSize=" + chkCh + "/Blk=" + reTop + "-" + reEnd);
				}
			}
		}
		/*************************************************/
		// 中途改行の改行を入れる処理
		/*************************************************/
		private void chkConnectLine()
		{
			// ブロック単位でのチェック
			for (int i = 0; i < lines.Count; i++)
			{
				// Marks lines that run to the end of their block as joined to the next line, so a
				// sentence broken by the layout reads as one line.
				if (lines[i].isValidText == false)
				{
					continue;
				}
				// lineEndMax is the furthest corrected end among the block's lines, taken as the
				// block's full line length.
				int j, lineEnd, lineEndMax = 0;
				int topLine = 0;
				int endLine = 0;
				bool isVert = lines[i].isVertical;
				{
					topLine = endLine = i;
					getLineBlock(ref topLine, out endLine , true);
				}
				MyDebugOut("chkConnectLine: Block L=" + topLine + "-" + endLine);
				for (j = topLine; j <= endLine; j++)
				{
					if (lines[j].isValidText)
					{
						if (isVert)
						{
							lineEnd = lines[j].fullRect.Bottom + lines[j].rotOfst;
						}
						else
						{
							lineEnd = lines[j].fullRect.Right + lines[j].rotOfst;
						}
						if (lineEndMax < lineEnd)
						{
							lineEndMax = lineEnd;
						}
					}
				}
				// Blocks whose longest line does not reach connectLineTh2 percent of the page are
				// left unjoined.
				if (isVert)
				{
					if (lineEndMax < pictSizeY * config.connectLineTh2/100)
					{
						i = endLine;
						continue;
					}
				}
				else
				{
					if (lineEndMax < pictSizeX * config.connectLineTh2 / 100)
					{
						i = endLine;
						continue;
					}
				}
				for (int nowLine = topLine; nowLine <= endLine; nowLine++)
				{
					if (lines[nowLine].isValidText == false)
					{
						continue;
					}
					// Looks for the next valid line of the block; j set to -1 means it starts a
					// paragraph, so this line must end here.
					j = nowLine + 1;
					{
						for (; j <= endLine; j++)
						{
							if (lines[j].isValidText)
							{
								if (lines[j].isNewParagraph == false)
								{
									break;
								}
								j = -1;
								break;
							}
						}
					}
					if (j == -1)
					{
						continue;
					}
					if (lines[nowLine].isNextLineBlank)
					{
						continue;	// 行間が広い
					}
					{
						string strEnd = lines[nowLine].text.Substring(lines[nowLine].text.Length - 1 ) ;
						if (strEnd == "」" || (strEnd == "。" && ( nowLine  == endLine || (lines[nowLine + 1].isValidText && lines[nowLine + 1].text.Substring(0, 1) == "「" )))  )
						{
							continue;	// 括弧(」)は強制折返し、句点(。)はブロック末尾か次行が「の時は折返し（誤検出対策）
						}
					}
					// Only the final entry of the page is tested for a direction differing from
					// the page's.
					if (nowLine == lines.Count - 1 )
					{
						if (lines[nowLine].isVertical != isVertical )
						{
							continue;	// 向きの異なる最終行は折り返し対象外
						}
					}
					int chSize;
					if (isVert)
					{
						lineEnd = lines[nowLine].fullRect.Y + lines[nowLine].fullRect.Height + lines[nowLine].rotOfst;
						chSize = lines[nowLine].chHMax;
					}
					else
					{
						lineEnd = lines[nowLine].fullRect.X + lines[nowLine].fullRect.Width + lines[nowLine].rotOfst;
						chSize = lines[nowLine].chWMax;
					}
					// With lineEndMax 1800, chHMax 40 and connectLineTh 1, a line ending at 1770 is
					// joined and one ending at 1750 is not.
					if (lineEndMax - lineEnd < chSize * config.connectLineTh)
					{
						lines[nowLine].isConnectNextLine = true;
						MyDebugOut("chkConnectLine: Detect L=" + nowLine + "/End=" + lineEnd + "/Max=" + lineEndMax + "/Ch=" + chSize);
					}
					else
					{
						MyDebugOut("chkConnectLine: NoNEED L=" + nowLine + "/End=" + lineEnd + "/Max=" + lineEndMax + "/Ch=" + chSize);
					};
				}
				// Skipping to the block end handles each block once.
				i = endLine;
			}
		}
		/*************************************************/
		// サブタイトルのチェック
		/*************************************************/
		private void chkSubTitleLine()
		{
			// Earlier passes leave at least one entry, since makePicture adds a whole-page picture
			// when no text remains, so lines[0] exists.
			if( lines[0].isValidText == false)
			{
				return;
			}
			if (lines[0].text.Contains("。"))
			{
				return;		// 句点がある場合は通常文として処理
			}
			// A wide leading margin, right for vertical pages and top for horizontal ones, marks a
			// subtitle.
			if (isVertical)
			{
				if (pictSizeX - dataXmax > pictSizeX * config.blankEndTh /100 )
				{
					MyDebugOut("chkSubTitleLine: Detect space at PageTop");
					isHaveSubTitle = true;
				}
			}
			else
			{
				if (dataYmin > pictSizeY * config.blankEndTh / 100)
				{
					MyDebugOut("chkSubTitleLine: Detect space at PageTop");
					isHaveSubTitle= true;
				}
			}
			// A subtitle is also detected when the first line is followed by a blank and its
			// characters are at least 10 percent larger than the second line's; e.g. chHMax 44
			// against 40 qualifies, since 40 * 11 / 10 = 44.
			if (lines.Count < 2)
			{
				return;
			}
			if (lines[0].isNextLineBlank == false)
			{
				return;
			}
			if (lines[1].isValidText == false)
			{
				return;
			}
			if (isVertical)
			{
				if (lines[0].chWMax >= lines[1].chWMax * 11 / 10 || lines[0].chHMax >= lines[1].chHMax * 11 / 10)
				{
					MyDebugOut("chkSubTitleLine: Detect space and charSizeUp L0=" + lines[0].chWMax + "/" + lines[0].chHMax + " , L1=" + lines[1].chWMax + "/" + lines[1].chHMax);
					isHaveSubTitle = true;
					return;
				}
			}
			else
			{
				if (lines[0].chHMax >= lines[1].chHMax  * 11 / 10)
				{
					MyDebugOut("chkSubTitleLine: Detect space and charSizeUp L0=" + lines[0].chWMax + "/" + lines[0].chHMax + " , L1=" + lines[1].chWMax + "/" + lines[1].chHMax);
					isHaveSubTitle = true;
				}
			}
		}
		/*************************************************/
		// 解析実施
		/*************************************************/
		private void execAnalyze()
		{
			// The passes depend on their order: reading order first, then duplicate, page-number
			// and overlap removal, merging until stable, ruby removal and filling, picture
			// building, block order, and finally the flags chkConnectLine and chkSubTitleLine read
			// from chkTopDown and chkBlankLine.
			if (isAnalyzed == false)
			{
				chkLineOrder2();
				chkDoubleCountText();
				chkTextInPicture();
				chkPageNoText();
				chkAngle();
				chkOverlapText_Del();
				// Each merge can create a new mergeable pair, so merging repeats until a pass
				// makes none.
				while (chkMergeLine() != 0) { }
				chkRubiText();
				chkOverlapText_Fill();
				makePicture();
				chkBlockOrder();
				chkTopDown();
				chkBlankLine();
				chkConnectLine();
				chkSubTitleLine();
				isAnalyzed = true;
			}
		}
		private void getImagePos(Line line, out int width, out int margin)
		{
			// Converts a picture's extent along the page's line axis into a width and an offset,
			// both as percentages of the content extent; degenerate bounds leave 100 and 0.
			int retW = 100;
			int retMergin = 0;
			if (dataXmax != 0 && dataYmax != 0)
			{
				if (dataXmin != dataXmax && dataYmin != dataYmax)
				{
					if (isVertical)
					{
						// E.g. content Y from 100 to 1900 and a picture at Y 550 with height 900
						// give a width of 50 and an offset of 25.
						retW = line.fullRect.Height * 100 / (dataYmax - dataYmin);
						if (line.fullRect.Y > dataYmin)
						{

							retMergin = (line.fullRect.Y - dataYmin) * 100 / (dataYmax - dataYmin);
						}
					}
					else
					{
						retW = line.fullRect.Width * 100 / (dataXmax - dataXmin);
						if (line.fullRect.X > dataXmin)
						{

							retMergin = (line.fullRect.X - dataXmin) * 100 / (dataXmax - dataXmin);
						}
					}
				}
				if (retW > 100)
				{
					retW = 100;
				}
				// The offset is cut so that offset plus width never exceeds 100.
				if (100 - retMergin < retW)
				{
					retMergin = 100 - retW;
				}
			}
			width = retW;
			margin = retMergin;
		}
			/*************************************************/
			// OCR結果を文章化
			/*************************************************/
			public string getAllText()
		{
			// Analyses on first use, then writes each valid line with its markers and an IMG tag
			// for each picture, one line per entry.
			execAnalyze();
			string ret = "";
			string CR = System.Environment.NewLine;
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isValidText)
				{
					if (i == 0 && isHaveSubTitle)
					{
						ret += "▼";
					}
					if (lines[i].isNewParagraph)
					{
						ret += "　";
					}
					ret += lines[i].text;
					if (lines[i].isConnectNextLine)
					{
						ret += "≫";
					}
					ret += CR;
					// A blank after the last entry writes the end marker instead of an empty line.
					if (lines[i].isNextLineBlank)
					{
						if (i == lines.Count-1 )
						{
							ret += "▲㌻" + CR;
						}
						else
						{
							ret += CR;
						}
					}
				}
				else if (lines[i].isPicture)
				{
					int width, margin;
					getImagePos(lines[i], out width, out margin);
					ret += "<IMG:" + System.IO.Path.GetFileName(lines[i].imgPath) + " width=" + width + "% offset=" + margin  +"%>" + CR;
					if (i == lines.Count - 1)
					{
						ret += "▲㌻" + CR;
					}
				}
			}
			// An empty list writes a single placeholder line.
			if (lines.Count == 0)
			{
				ret += "NoData" + CR;
			}
			return ret;
		}
		/*************************************************/
		// 青空文庫用テキスト作成
		/*************************************************/
		public string getAozoraText(ref bool isInLine , ref bool isAfterNewPage)
		{
			// isInLine and isAfterNewPage carry state between pages; the caller passes the same
			// variables for each page in order. isInLine means the output ends inside a joined
			// line, so a newline is written before a paragraph, picture or page break.
			execAnalyze();
			string ret = "";
			string CR = System.Environment.NewLine;
			string newPageCmd = "［＃改ページ］" + System.Environment.NewLine;
			for (int cnt = 0; cnt < lines.Count; cnt++)
			{
				// A subtitle starts a new page unless the previous page already ended with one.
				if (cnt == 0)
				{
					if (isHaveSubTitle &&  isAfterNewPage == false)
					{
						if (isInLine)
						{
							ret += CR;
						}
						ret += newPageCmd;
					}
					isAfterNewPage = false;
				}
				if (lines[cnt].isValidText)
				{
					if (lines[cnt].isNewParagraph)
					{
						if (isInLine)
						{
							ret += CR;
						}
						ret += "　";
					}
					ret += convAozoraText(lines[cnt].text) ;
					isInLine = true;
					if ( lines[cnt].isConnectNextLine == false)
					{
						ret += CR;
						isInLine = false;
					}
					if (lines[cnt].isNextLineBlank)
					{
						if (isInLine)
						{
							ret += CR;
						}
						isInLine = false;
						if (cnt == lines.Count - 1)
						{
							ret += newPageCmd;
							isAfterNewPage = true;
						}
						else
						{
							ret += CR;
						}
					}
				}
				else if (lines[cnt].isPicture)
				{
					if (isInLine)
					{
						ret += CR;
						isInLine = false;
					}
					// Scales the image to fit imageMaxW then imageMaxH, keeping the aspect ratio;
					// e.g. 1200x1800 with limits 600 and 800 becomes 600x900 and then 533x800.
					int x = lines[cnt].fullRect.Width;
					int y = lines[cnt].fullRect.Height;
					if (x > config.imageMaxW)
					{
						y = y * config.imageMaxW / x;
						x = config.imageMaxW;
					}
					if (y > config.imageMaxH)
					{
						x = x * config.imageMaxH / y;
						y = config.imageMaxH;
					}
					string picCmd = "［＃";
					string str = Path.GetFileName(lines[cnt].imgPath);
					ret=ret + picCmd + str + "（" + config.imgFolder + str + "、横" + x + "×縦" + y + "）入る］";
					ret += CR;
					if (cnt == lines.Count - 1)
					{
						ret += newPageCmd;
						isAfterNewPage = true;
					}
				}
			}
			return ret;
		}
		private string convAozoraText(string text)
		{
			// 《 and 》 delimit ruby in Aozora Bunko text, so recognised ones are replaced with ≪
			// and ≫.
			text = text.Replace("《", "≪");
			text = text.Replace("》", "≫");
			return text;
		}
		/*************************************************/
		// EPUB用テキスト作成
		/*************************************************/
		public string getEpubText(ref bool isInLine, ref bool isAfterNewPage)
		{
			// Same flow as getAozoraText, with isInLine meaning a paragraph element is still open.
			string newSec = "<hr class=\"pagebreak\"/>" + System.Environment.NewLine;
			string crText = "</p>" + System.Environment.NewLine;
			string blkLine = "<p>　</p>" + System.Environment.NewLine;
			execAnalyze();
			string ret = "";
			for (int cnt = 0; cnt < lines.Count; cnt++)
			{
				if (cnt == 0)
				{
					if (isAfterNewPage == false && isHaveSubTitle)
					{
						if (isInLine)
						{
							ret += crText;
							isInLine = false;
						}
						ret += newSec;
					}
					isAfterNewPage = false;
				}
				if (lines[cnt].isValidText)
				{
					if (lines[cnt].isNewParagraph)
					{
						if (isInLine)
						{
							ret += crText;
						}
						ret +=  "<p>　";
						isInLine = true;
					}
					if (isInLine == false )
					{
						ret+= "<p>";
					}
					ret += convHTMLText(lines[cnt].text);
					isInLine = true;
					if (lines[cnt].isConnectNextLine == false)
					{
						ret += crText;
						isInLine = false;
					}
					if (lines[cnt].isNextLineBlank)
					{
						if (isInLine)
						{
							ret += crText;
						}
						isInLine = false;
						if (cnt == lines.Count - 1)
						{
							ret += newSec;
							isAfterNewPage = true;
						}
						else
						{
							ret += blkLine;
						}
					}
				}
				else if (lines[cnt].isPicture)
				{
					if (isInLine)
					{
						ret += crText;
						isInLine = false;
					}
					string picCmd;
					string str = Path.GetFileName(lines[cnt].imgPath);
					int width, margin;
					getImagePos(lines[cnt], out width, out margin);
					// Pictures of at least 95 percent width get a plain tag; others get classes
					// rounded down to tens, e.g. width 47 and offset 23 give w40 m20, with width
					// raised to 10 when it rounds to 0.
					if (width >= 95)
					{
						picCmd = "<img src=\"." + config.imgFolder + str + "\" />";
					}
					else
					{
						// Epubは数値ハードコード
						width = width / 10 * 10;
						if (width == 0)
						{
							width = 10;
						}
						margin = margin / 10 * 10;
						picCmd = "<img class=\"w" + width + " m" + margin + "\" src=\"." + config.imgFolder + str + "\" />";
					}
					// Backslashes in the image folder path are turned into forward slashes for the
					// src attribute.
					ret += picCmd.Replace("\\", "/");
					ret += System.Environment.NewLine;
					if (cnt == lines.Count - 1)
					{
						ret += newSec;
						isAfterNewPage = true;
					}
				}
			}
			return ret;
		}
		private string convHTMLText(string text)
		{
			// & is escaped first so the ampersands written by the next two replacements are not
			// escaped again.
			text = text.Replace("&", "&amp;");
			text = text.Replace("<", "&lt;");
			text = text.Replace(">", "&gt;");
			return text;
		}
		/*************************************************/
		// 解析をせずそのままの文章を取得
		/*************************************************/
		public string getAllRawText()
		{
			// Skips analysis and writes every non-picture entry in current list order, including
			// lines marked invalid.
			string ret = "";
			for (int i = 0; i < lines.Count; i++)
			{
				if (lines[i].isPicture == false)
				{
					ret += lines[i].text + System.Environment.NewLine;
				}
			}
			return ret;
		}
		/// <summary>
		/// Has an empty body, so every trace message built above is discarded.
		/// </summary>
		private void MyDebugOut(string text)
		{
		}
	}
}
