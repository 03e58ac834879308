/*
 * Copies Shopify blogs, articles and comments into nopCommerce blog posts, in two phases.
 * Extraction stages the blog list once, sets the step's expected total from each blog's article
 * count, then pages through articles; each article becomes one staged row plus one child row per
 * comment. Loading first records a mapping per blog, then loads articles in batches. Before each
 * batch, the batch callback fills `_comments` with that batch's comment rows, and
 * `LoadArticleAsync` reads them through `LoadCommentsAsync`. Posts, pictures, comments and comment
 * authors are each tracked in the map service, so a rerun can find existing entities instead of
 * creating duplicates.
 */
using System.Net;
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Services.Blogs;
using Nop.Services.Customers;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Shopify blogs and articles into nopCommerce blog posts with their comments.
/// </summary>
public class BlogMigrator : EntityMigratorBase
{
	/// <summary>
	/// The end date given to blog posts that are unpublished in Shopify, which hides them from the storefront.
	/// </summary>
	public static readonly DateTime HiddenPostEndDateUtc = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	#region Fields

	protected readonly IBlogService _blogService;
	protected readonly ICustomerService _customerService;
	/// <summary>
	/// Holds staged comment rows keyed by the article gid they belong to. The `LoadAsync` batch
	/// callback replaces it before each batch, so it only ever holds comments for the articles
	/// currently being loaded.
	/// </summary>
	protected Dictionary<string, List<MigrationStaging>> _comments = [];

	#endregion

	#region Ctor

	/// <summary>
	/// Initializes a new instance of the <see cref="BlogMigrator"/> class.
	/// </summary>
	/// <param name="services">The migration services.</param>
	/// <param name="blogService">The blog service.</param>
	/// <param name="customerService">The customer service.</param>
	public BlogMigrator(MigrationServices services, IBlogService blogService, ICustomerService customerService)
		: base(services)
	{
		_blogService = blogService;
		_customerService = customerService;
	}

	#endregion

	#region Utilities

	/// <summary>
	/// Returns the article row, whose parent is the blog handle, followed by its comment rows,
	/// whose parent is the article gid. Comment sort order keeps counting across pages, so three
	/// pages produce one continuous 0..n-1 sequence.
	/// </summary>
	protected async Task<IList<MigrationStaging>> FlattenArticleAsync(MigrationContext context, JsonElement node, int position)
	{
		var gid = ShopifyJson.Str(node, "id")!;

		var rows = new List<MigrationStaging>
		{
			NewRow(context, ShopifyEntityType.Article, gid, ShopifyJson.Str(node, "blog.handle"), position, node.GetRawText()),
		};

		// Skips the comment query when comment import is off or the comment count is zero or
		// missing.
		if (!context.Settings.ImportBlogComments || (ShopifyJson.Int(node, "commentsCount.count") ?? 0) == 0)
			return rows;

		string? commentCursor = null;
		var commentIndex = 0;
		JsonElement page;

		// Paging stops as soon as Shopify reports no next page or returns an empty end cursor.
		do
		{
			page = await _services.Client.QueryDataAsync(context.Settings, ShopifyQueries.ArticleComments,
				new Dictionary<string, object?> { ["id"] = gid, ["first"] = ShopifyMigrationDefaults.PageSize, ["after"] = commentCursor }, false, context.CancellationToken);

			foreach (var comment in ShopifyJson.Nodes(page, "article.comments"))
				rows.Add(NewRow(context, ShopifyEntityType.Comment, ShopifyJson.Str(comment, "id")!, gid, commentIndex++, comment.GetRawText()));

			commentCursor = ShopifyJson.Str(page, "article.comments.pageInfo.endCursor");
		}
		while (ShopifyJson.Bool(page, "article.comments.pageInfo.hasNextPage") && !string.IsNullOrEmpty(commentCursor));

		return rows;
	}

	/// <summary>
	/// Parses the staged blogs once per context and caches them under "blogs". If several rows
	/// share a key, only the first row is kept. Keys are compared ordinally, so handle lookups are
	/// case-sensitive.
	/// </summary>
	protected async Task<Dictionary<string, JsonElement>> GetBlogsAsync(MigrationContext context)
		=> await context.GetOrAddAsync("blogs", async () =>
		{
			var rows = await _services.StagingService.GetAllAsync(context.Run.Id, MigrationStepType.Blogs, ShopifyEntityType.Blog);

			return rows
				.GroupBy(row => row.ShopifyGid)
				.ToDictionary(
					group => group.Key,
					group => ShopifyJson.Parse(group.First().Json),
					StringComparer.Ordinal);
		});

	/// <summary>
	/// Resolves the blog language id, falling back to the store default language.
	/// </summary>
	/// <param name="context">The migration context.</param>
	public static int GetBlogLanguageId(MigrationContext context)
	{
		var languageId = context.Settings.BlogLanguageId;

		// A configured language is used only if it exists. Otherwise the default language is used,
		// then the first language, then 0.
		if (languageId > 0 && context.Languages.Any(language => language.Id == languageId))
			return languageId;

		return context.DefaultLanguage?.Id ?? context.Languages.FirstOrDefault()?.Id ?? 0;
	}

	/// <summary>
	/// Collects and normalizes the Shopify tags of an article.
	/// </summary>
	/// <param name="json">The article JSON.</param>
	/// <param name="blogHandle">The Shopify blog handle.</param>
	/// <param name="blogCount">The total amount of blogs in the shop.</param>
	public static string GetTags(JsonElement json, string blogHandle, int blogCount)
	{
		// Commas are replaced because the tags are joined with ", ". For example, tags ["News",
		// "news", " x,y "] from blog "press" in a two-blog shop give "News, x y,
		// shopify-blog:press". The duplicate is dropped case-insensitively and the first spelling
		// wins.
		var tags = ShopifyJson.Strings(json, "tags")
			.Select(tag => tag.Replace(',', ' ').Trim())
			.Where(tag => tag.Length > 0)
			.ToList();

		// The source blog is added as a tag only when the shop has more than one blog.
		if (blogCount > 1 && !string.IsNullOrEmpty(blogHandle))
			tags.Add("shopify-blog:" + blogHandle);

		return string.Join(", ", tags.Distinct(StringComparer.OrdinalIgnoreCase));
	}

	protected async Task<string> GetImageHtmlAsync(MigrationContext context, MigrationStaging row, JsonElement json, string title, int postId)
	{
		// Returns no markup unless both image embedding and image downloads are enabled.
		if (!context.Settings.EmbedArticleImageInBody || !context.Settings.DownloadImages)
			return string.Empty;

		var url = ShopifyJson.Str(json, "image.url");

		if (string.IsNullOrEmpty(url))
			return string.Empty;

		var alt = ShopifyJson.Str(json, "image.altText") ?? title;
		// The picture mapping is keyed by the article's legacy id, and its extra JSON stores the
		// source URL so a changed image can be detected.
		var imageGid = ShopifyMigrationDefaults.ArticleImageGidPrefix + ShopifyGid.LegacyId(row.ShopifyGid);

		var imageMap = await _services.MapService.GetAsync(context.StoreId, imageGid);
		var picture = imageMap == null
			? null
			: await _services.PictureService.GetPictureByIdAsync(imageMap.NopEntityId);

		// A picture is only found when a mapping exists, so the stored URL is read only when a
		// mapping was found.
		if (picture == null || imageMap!.ExtraJson != url)
		{
			// Download the image again when the picture is missing or its source URL changed.
			var download = (await DownloadImagesAsync(context, [url]))[url];

			if (download.Data == null)
			{
				await WarnAsync(context, $"Article image '{title}' was skipped: Picture download failed. {download.Error}", ShopifyEntityType.Article, row.ShopifyGid);

				return string.Empty;
			}

			// An existing picture is updated in place and keeps its id; otherwise a new picture is
			// inserted.
			picture = picture == null
				? await InsertPictureAsync(download.Data, download.MimeType!, title, alt)
				: await _services.PictureService.UpdatePictureAsync(picture.Id, download.Data, download.MimeType!, await _services.PictureService.GetPictureSeNameAsync(title), HtmlHelper.SingleLine(alt), HtmlHelper.SingleLine(alt), true);

			// Records the URL as extra JSON for the next comparison and the post as the picture's
			// parent.
			await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Picture, imageGid, ShopifyMigrationDefaults.UrlRecord.Picture, picture.Id, context.Run.Id, true, null, parentNopEntityId: postId, extraJson: url);
		}
		
		var pictureUrl = await _services.PictureService.GetPictureUrlAsync(picture.Id, targetSize: 0, showDefaultPicture: true, storeLocation: context.TargetStore?.Url);

		// The URL and alt text are HTML-encoded because both go into attributes.
		return $"<figure><img src=\"{WebUtility.HtmlEncode(pictureUrl)}\" alt=\"{WebUtility.HtmlEncode(HtmlHelper.SingleLine(alt))}\" /></figure>";
	}

	/// <summary>
	/// Resolves the author in this order: a customer mapped by email, then a previously created
	/// comment author, then a registered customer with that email, and finally a new guest
	/// customer.
	/// </summary>
	protected async Task<Customer> GetCommentAuthorAsync(MigrationContext context, JsonElement comment)
	{
		var name = ShopifyJson.Str(comment, "author.name");
		var email = ShopifyJson.Str(comment, "author.email")?.Trim().ToLowerInvariant();

		var hasEmail = !string.IsNullOrEmpty(email) && CommonHelper.IsValidEmail(email);

		if (hasEmail)
		{
			var byHandle = await _services.MapService.GetByHandleAsync(context.StoreId, ShopifyEntityType.Customer, email!);
			var existing = byHandle == null ? null : await _customerService.GetCustomerByIdAsync(byHandle.NopEntityId);

			if (existing != null && !existing.Deleted)
				return existing;
		}

		// Authors without a valid email are keyed by a hash of "author-name:" plus their name, so
		// commenters with the same name share one customer.
		var gid = ShopifyMigrationDefaults.CommentAuthorGidPrefix + ShopifyGraphQlClient.GetHash(hasEmail ? email! : "author-name:" + name);
		var map = await _services.MapService.GetAsync(context.StoreId, gid);
		var customer = map == null
			? null
			: await _customerService.GetCustomerByIdAsync(map.NopEntityId);

		if (customer != null && !customer.Deleted)
			return customer;

		var createdByPlugin = true;

		// Only a registered, non-deleted customer is reused. It is marked as not created by the
		// plugin.
		if (hasEmail && await _customerService.GetCustomerByEmailAsync(email!) is { Deleted: false } existingCustomer && await _customerService.IsRegisteredAsync(existingCustomer))
		{
			customer = existingCustomer;
			createdByPlugin = false;
		}
		else
		{
			var (firstName, lastName) = NameHelper.Split(name);
			customer = await _customerService.InsertGuestCustomerAsync();
			customer.FirstName = firstName;
			customer.LastName = lastName;
			customer.RegisteredInStoreId = context.StoreId;
			customer.CreatedOnUtc = ShopifyJson.Date(comment, "publishedAt") ?? DateTime.UtcNow;
			customer.LastActivityDateUtc = customer.CreatedOnUtc;
			customer.AdminComment = "Shopify blog comment author." + (string.IsNullOrEmpty(name) ? string.Empty : " " + name);

			await _customerService.UpdateCustomerAsync(customer);
		}
		
		// The author mapping is saved on every path that gets this far, storing the email only
		// when it is valid.
		await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.CommentAuthor, gid, ShopifyMigrationDefaults.CustomerEmailKey, customer.Id, context.Run.Id, createdByPlugin, hasEmail ? email : null);

		return customer;
	}

	protected async Task LoadCommentsAsync(MigrationContext context, string articleGid, BlogPost post)
	{
		if (!_comments.TryGetValue(articleGid, out var rows))
			return;

		var skipped = 0;

		// Comments are processed in the order they were staged.
		foreach (var row in rows.OrderBy(row => row.SortOrder))
		{
			var comment = ShopifyJson.Parse(row.Json);
			var status = ShopifyJson.Str(comment, "status");

			// Spam and trashed comments are never imported. They only add to the skipped count.
			if (status == "SPAM" || status == "TRASH")
			{
				skipped++;

				continue;
			}

			// A comment is approved when its status is PUBLISHED, or when it has no status and
			// isPublished is true. Any other status, such as UNAPPROVED, leaves it unapproved.
			var approved = status == "PUBLISHED" || (status == null && ShopifyJson.Bool(comment, "isPublished"));

			var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
			var blogComment = map == null
				? null
				: await _blogService.GetBlogCommentByIdAsync(map.NopEntityId);

			if (blogComment != null)
			{
				// For a comment that already exists, only the approval flag is refreshed, and only
				// when OverwriteExisting is set. The text is left unchanged.
				if (context.Settings.OverwriteExisting && blogComment.IsApproved != approved)
				{
					blogComment.IsApproved = approved;
					await _blogService.UpdateBlogCommentAsync(blogComment);
				}
			}
			else
			{
				var text = ShopifyJson.Str(comment, "body");

				if (string.IsNullOrWhiteSpace(text))
					text = HtmlHelper.TextFromHtml(ShopifyJson.Str(comment, "bodyHtml"));

				if (string.IsNullOrWhiteSpace(text))
				{
					skipped++;

					continue;
				}

				var author = await GetCommentAuthorAsync(context, comment);

				blogComment = new BlogComment
				{
					BlogPostId = post.Id,
					CustomerId = author.Id,
					CommentText = text.Trim(),
					IsApproved = approved,
					StoreId = context.StoreId,
					CreatedOnUtc = ShopifyJson.Date(comment, "publishedAt") ?? DateTime.UtcNow,
				};

				await _blogService.InsertBlogCommentAsync(blogComment);

				var extra = new System.Text.Json.Nodes.JsonObject
				{
					["publishedAt"] = ShopifyJson.Str(comment, "publishedAt"),
					["status"] = status,
				};

				// The mapping is saved only after the insert, because it needs the new comment id.
				// It lets a rerun find this comment.
				await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Comment, row.ShopifyGid, ShopifyMigrationDefaults.BlogIdKey, blogComment.Id, context.Run.Id, true, null, parentNopEntityId: post.Id, extraJson: extra.ToJsonString());
			}
		}

		// Logs at most one debug message per article, summarising how many comments were skipped.
		if (skipped > 0)
			await LogAsync(context, MigrationLogLevel.Debug, $"Omitted {skipped} spam or empty comment(s) on blog post '{post.Title}'.", null, ShopifyEntityType.Article, articleGid, post.Id);
	}

	protected async Task<LoadResult> LoadArticleAsync(MigrationContext context, MigrationStaging row, JsonElement json)
	{
		var settings = context.Settings;
		var blogs = await GetBlogsAsync(context);

		// The blog handle comes from the article JSON, or else from the staged parent handle.
		var blogHandle = ShopifyJson.Str(json, "blog.handle") ?? row.ParentGid;
		JsonElement? blog = blogHandle != null && blogs.TryGetValue(blogHandle, out var blogNode) ? blogNode : null;
		var blogTitle = ShopifyJson.Str(json, "blogTitle") ?? (blog.HasValue ? ShopifyJson.Str(blog.Value, "title") : null) ?? "blog";

		var handle = ShopifyJson.Str(json, "handle");
		// The title falls back to the handle, then to the gid, and is capped at 400 characters.
		var title = CommonHelper.EnsureMaximumLength(
			HtmlHelper.SingleLine(ShopifyJson.Str(json, "title")) ?? handle ?? row.ShopifyGid, 400);

		var publishedAt = ShopifyJson.Date(json, "publishedAt");

		var contentHash = MigrationMapService.GetContentHash(row.Json);
		var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
		var post = map == null
			? null
			: await _blogService.GetBlogPostByIdAsync(map.NopEntityId);

		// An unchanged post is not rewritten, but its comments are still loaded, since comments
		// may be new.
		if (post != null && !ShouldUpdate(context, map, publishedAt, contentHash))
		{
			await LoadCommentsAsync(context, row.ShopifyGid, post);

			return LoadResult.Skipped(null, post.Id);
		}

		var inserted = post == null;

		// Unpublished Shopify articles are created hidden from the storefront.
		var visible = ShopifyJson.Bool(json, "isPublished");
		var htmlContent = HtmlHelper.Sanitize(ShopifyJson.Str(json, "body"), settings.SanitizeHtml);
		var sanitizedSummary = HtmlHelper.Sanitize(ShopifyJson.Str(json, "summary"), settings.SanitizeHtml);
		var plainText = HtmlHelper.TextFromHtml(string.IsNullOrWhiteSpace(sanitizedSummary) ? htmlContent : sanitizedSummary);

		post ??= new BlogPost { IncludeInSitemap = true, CreatedOnUtc = ShopifyJson.Date(json, "createdAt") ?? DateTime.UtcNow };
		// The language is set only when the post is created, so existing posts keep their
		// language.
		post.LanguageId = inserted ? GetBlogLanguageId(context) : post.LanguageId;
		post.Title = title;
		// Without a summary, the overview is the plain text of the body, truncated to 300
		// characters and HTML-encoded.
		post.BodyOverview = string.IsNullOrWhiteSpace(sanitizedSummary)
			? HtmlHelper.Encode(HtmlHelper.Truncate(plainText, 300))
			: sanitizedSummary;
		post.Tags = GetTags(json, blogHandle, blogs.Count);

		var commentPolicy = blog.HasValue ? ShopifyJson.Str(blog.Value, "commentPolicy") : null;
		// Comments are disallowed only when the blog's policy is CLOSED. If the blog is not found,
		// comments are allowed.
		post.AllowComments = !string.Equals(commentPolicy, "CLOSED", StringComparison.OrdinalIgnoreCase);

		post.MetaTitle = title;
		post.MetaDescription = HtmlHelper.Truncate(HtmlHelper.SingleLine(plainText), 400);
		post.LimitedToStores = settings.LimitToTargetStore;

		// Dates are written only on insert or when admin-editable fields may be overwritten. A
		// hidden post gets no start date and the fixed past end date.
		if (inserted || settings.OverwriteAdminEditableFields)
		{
			post.StartDateUtc = visible ? ShopifyJson.Date(json, "publishedAt") : null;
			post.EndDateUtc = visible ? null : HiddenPostEndDateUtc;
		}

		post.Body = htmlContent;

		// New posts are inserted before the image step, because the image mapping needs the post
		// id as its parent. This first mapping save stores an empty content hash, and the real
		// hash is written by the final save below.
		if (inserted)
		{
			await _blogService.InsertBlogPostAsync(post);

			await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Article, row.ShopifyGid, ShopifyMigrationDefaults.BlogPostSlugKey, post.Id, context.Run.Id, map?.CreatedByPlugin ?? true, blogHandle + "/" + handle, contentHash: string.Empty);
		}

		// The image figure is placed in front of the body; when there is no image it adds nothing.
		post.Body = await GetImageHtmlAsync(context, row, json, title, post.Id) + htmlContent;

		// An empty body is replaced with the encoded title.
		if (string.IsNullOrWhiteSpace(post.Body))
			post.Body = HtmlHelper.Encode(title);

		await _blogService.UpdateBlogPostAsync(post);

		// The slug is ensured on insert, when overwriting is enabled, or when the post has no
		// active slug.
		if (inserted || settings.OverwriteAdminEditableFields
			|| string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(post.Id, ShopifyMigrationDefaults.BlogPostSlugKey, 0)))
			await _services.SlugHelper.EnsureSlugAsync(post, handle, title);

		await SaveStoreMappingAsync(context, post);

		if (!visible)
			await LogAsync(context, MigrationLogLevel.Info, $"Blog article '{title}' was created hidden from the storefront because it is unpublished in Shopify.", null, ShopifyEntityType.Article, row.ShopifyGid, post.Id);

		var extra = new System.Text.Json.Nodes.JsonObject
		{
			["blogHandle"] = blogHandle,
			["blogTitle"] = blogTitle,
			["authorName"] = ShopifyJson.Str(json, "author.name"),
			["publishedAt"] = ShopifyJson.Str(json, "publishedAt"),
		};

		// The final mapping save stores the content hash and the publish date used by
		// `ShouldUpdate` on later runs.
		await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Article, row.ShopifyGid, ShopifyMigrationDefaults.BlogPostSlugKey, post.Id, context.Run.Id, map?.CreatedByPlugin ?? true, blogHandle + "/" + handle, updatedAt: publishedAt, contentHash: contentHash, extraJson: extra.ToJsonString());

		// Comments are loaded after the post is saved, because they reference `post.Id`.
		await LoadCommentsAsync(context, row.ShopifyGid, post);

		return inserted ? LoadResult.Inserted(post.Id) : LoadResult.Updated(post.Id);
	}

	#endregion

	#region Methods

	/// <summary>
	/// The migration step this migrator handles.
	/// </summary>
	public override MigrationStepType StepType => MigrationStepType.Blogs;

	/// <summary>
	/// Determines the total step count, reusing the expected count already stored for this step.
	/// </summary>
	/// <param name="context">The migration context.</param>
	public override Task<int?> CountAsync(MigrationContext context)
		=> Task.FromResult(context.Steps.TryGetValue(StepType, out var step) ? step.Expected : null);

	/// <summary>
	/// Extracts all blogs from Shopify and their articles (with comments when comment import is enabled).
	/// </summary>
	/// <param name="context">The migration context.</param>
	public override async Task ExtractAsync(MigrationContext context)
	{
		await BeginExtractAsync(context);

		var step = context.Step;

		// Blogs are staged only when the step has not started. A resumed run keeps the blogs it
		// staged earlier.
		if (step.Extracted == 0 && string.IsNullOrEmpty(step.ExtractCursor))
		{
			// Clears this step's previous staging before staging it again.
			await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

			var rows = new List<MigrationStaging>();

			await foreach (var page in _services.PagedReader.ReadPagesAsync(context.Settings, ShopifyQueries.Blogs, "blogs",
				null, ShopifyMigrationDefaults.PageSize, null, false, context.CancellationToken))
			{
				// Blog rows are keyed by handle, not by gid. This is what lets articles find their
				// blog by handle.
				rows.AddRange(page.Nodes.Select(blog => NewRow(context, ShopifyEntityType.Blog, ShopifyJson.Str(blog, "handle")!, null, rows.Count, blog.GetRawText())));
			}

			await _services.StagingService.InsertBatchAsync(rows);

			// Expected counts articles only, not comments. For example, blogs with 5 and 7
			// articles give 12.
			step.Expected = rows.Sum(blog => ShopifyJson.Int(ShopifyJson.Parse(blog.Json), "articlesCount.count") ?? 0);

			await SaveStepAsync(context);
		}

		// Each article page node is expanded through `FlattenArticleAsync` into article and
		// comment rows.
		var count = await ExtractPagedAsync(context, ShopifyQueries.Articles, "articles", pageSize: ShopifyMigrationDefaults.PageSize,
			flatten: (node, position) => FlattenArticleAsync(context, node, position));

		await EndExtractAsync(context, count);
	}

	/// <summary>
	/// Loads the staged blogs, articles and comments into nopCommerce.
	/// </summary>
	/// <param name="context">The migration context.</param>
	public override async Task LoadAsync(MigrationContext context)
	{
		var blogs = await GetBlogsAsync(context);

		if (blogs.Count > 1)
			await WarnOnceAsync(context, "Multiple Shopify blogs", $"The shop has {blogs.Count} blogs. The source blog is preserved in the post tags, e.g. \"shopify-blog:news\".");

		foreach (var (handle, blog) in blogs)
		{
			var extra = new System.Text.Json.Nodes.JsonObject
			{
				["title"] = ShopifyJson.Str(blog, "title"),
				["handle"] = ShopifyJson.Str(blog, "handle"),
			};

			// Blogs have no nopCommerce entity, so they are mapped with id 0 and store only their
			// title and handle.
			await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Blog, handle, ShopifyMigrationDefaults.BlogIdKey, 0, context.Run.Id, true, handle, extraJson: extra.ToJsonString());
		}

		// The callback loads the comments for each batch of articles before those articles are
		// processed, replacing the comments of the previous batch.
		await LoadRootsAsync(context, [ShopifyEntityType.Article], ShopifyMigrationDefaults.LoadBatchDefault, async batch =>
		{
			var comments = await _services.StagingService.GetChildrenAsync(context.Run.Id, batch.Select(row => row.ShopifyGid), ShopifyEntityType.Comment);

			_comments = comments
				.GroupBy(row => row.ParentGid!)
				.ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
		}, (row, json) => LoadArticleAsync(context, row, json));
	}

	#endregion
}
