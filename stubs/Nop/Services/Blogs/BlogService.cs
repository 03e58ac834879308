// Stand-in for nopCommerce's Nop.Services.Blogs, written from the plug-in's calls.
using Nop.Core.Domain.Blogs;
using Nop.Data;

namespace Nop.Services.Blogs;

public partial interface IBlogService
{
    Task<BlogPost> GetBlogPostByIdAsync(int blogPostId);
    Task InsertBlogPostAsync(BlogPost blogPost);
    Task UpdateBlogPostAsync(BlogPost blogPost);
    Task DeleteBlogPostAsync(BlogPost blogPost);
    Task<BlogComment> GetBlogCommentByIdAsync(int blogCommentId);
    Task InsertBlogCommentAsync(BlogComment blogComment);
    Task UpdateBlogCommentAsync(BlogComment blogComment);
    Task DeleteBlogCommentAsync(BlogComment blogComment);
}

public partial class BlogService : IBlogService
{
    protected readonly IRepository<BlogPost> _blogPostRepository;
    protected readonly IRepository<BlogComment> _blogCommentRepository;

    public BlogService(IRepository<BlogPost> blogPostRepository, IRepository<BlogComment> blogCommentRepository)
    {
        _blogPostRepository = blogPostRepository;
        _blogCommentRepository = blogCommentRepository;
    }

    public virtual async Task<BlogPost> GetBlogPostByIdAsync(int blogPostId) => await _blogPostRepository.GetByIdAsync(blogPostId);

    public virtual async Task InsertBlogPostAsync(BlogPost blogPost) => await _blogPostRepository.InsertAsync(blogPost);

    public virtual async Task UpdateBlogPostAsync(BlogPost blogPost) => await _blogPostRepository.UpdateAsync(blogPost);

    /// <summary>Deletes the post with its comments.</summary>
    public virtual async Task DeleteBlogPostAsync(BlogPost blogPost)
    {
        await _blogCommentRepository.DeleteAsync(comment => comment.BlogPostId == blogPost.Id);
        await _blogPostRepository.DeleteAsync(blogPost);
    }

    public virtual async Task<BlogComment> GetBlogCommentByIdAsync(int blogCommentId) => await _blogCommentRepository.GetByIdAsync(blogCommentId);

    public virtual async Task InsertBlogCommentAsync(BlogComment blogComment) => await _blogCommentRepository.InsertAsync(blogComment);

    public virtual async Task UpdateBlogCommentAsync(BlogComment blogComment) => await _blogCommentRepository.UpdateAsync(blogComment);

    public virtual async Task DeleteBlogCommentAsync(BlogComment blogComment) => await _blogCommentRepository.DeleteAsync(blogComment);
}
