// Lazy snapping graph cut behind BoostWrapper.LazySnapping_Boost: a node a pixel, edges between
// 4-neighbours weighted by colour likeness, terminal edges from the pixel's colour distance to the
// foreground and background seeds, solved with boost::boykov_kolmogorov_max_flow.
#include <boost/graph/adjacency_list.hpp>
#include <boost/graph/boykov_kolmogorov_max_flow.hpp>
#include <algorithm>
#include <cmath>
#include <vector>

using namespace boost;

typedef adjacency_list_traits<vecS, vecS, directedS> Traits;
typedef adjacency_list<vecS, vecS, directedS,
    property<vertex_color_t, default_color_type,
    property<vertex_distance_t, long,
    property<vertex_predecessor_t, Traits::edge_descriptor> > >,
    property<edge_capacity_t, long,
    property<edge_residual_capacity_t, long,
    property<edge_reverse_t, Traits::edge_descriptor> > > > Graph;

// Capacities are whole numbers (a likeness of 1 is Scale). Scale is odd, so that a pixel's two terminal
// edges never cancel out: a flat region of pixels without a side makes the max-flow crawl.
static const long Scale = 999;
static const long Infinite = 1000000000;
// Weight of the neighbour edges against the terminal edges.
static const double Lambda = 1.0;

static void AddEdgePair(Graph &graph, int from, int to, long capacity, long reverseCapacity)
{
    Traits::edge_descriptor edge = add_edge(from, to, graph).first;
    Traits::edge_descriptor reverse = add_edge(to, from, graph).first;
    put(edge_capacity, graph, edge, capacity);
    put(edge_capacity, graph, reverse, reverseCapacity);
    put(edge_reverse, graph, edge, reverse);
    put(edge_reverse, graph, reverse, edge);
}

static double SquaredColourDistance(const unsigned char *a, const unsigned char *b)
{
    double d0 = a[0] - b[0], d1 = a[1] - b[1], d2 = a[2] - b[2];
    return d0 * d0 + d1 * d1 + d2 * d2;
}

static double NearestColourDistance(const unsigned char *pixel, const std::vector<const unsigned char *> &seeds)
{
    double nearest = 1e9;
    for (size_t i = 0; i < seeds.size(); i++)
        nearest = std::min(nearest, SquaredColourDistance(pixel, seeds[i]));
    return std::sqrt(nearest);
}

// Marks the seed pixels inside the image with the given side and gathers their colours.
static void AddSeeds(const unsigned char *image, int width, int height, int stride, const int *points, int count,
    char side, std::vector<char> &seedSide, std::vector<const unsigned char *> &colours)
{
    for (int i = 0; i < count; i++)
    {
        int x = points[i * 2], y = points[i * 2 + 1];
        if (x < 0 || y < 0 || x >= width || y >= height)
            continue;
        seedSide[y * width + x] = side;
        colours.push_back(image + y * stride + x * 3);
    }
}

extern "C" void lazysnapping_run_maxflow(const unsigned char *image, int width, int height, int stride,
    const int *forePts, int foreCount, const int *backPts, int backCount, unsigned char *mask, int maskStride)
{
    const int pixels = width * height, source = pixels, sink = pixels + 1;
    std::vector<char> seedSide(pixels, 0);
    std::vector<const unsigned char *> foreColours, backColours;
    AddSeeds(image, width, height, stride, forePts, foreCount, 1, seedSide, foreColours);
    AddSeeds(image, width, height, stride, backPts, backCount, 2, seedSide, backColours);

    // Neighbour weights fall off with the colour difference against its mean over the image.
    double sum = 0;
    long pairs = 0;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            const unsigned char *p = image + y * stride + x * 3;
            if (x + 1 < width) { sum += SquaredColourDistance(p, p + 3); pairs++; }
            if (y + 1 < height) { sum += SquaredColourDistance(p, p + stride); pairs++; }
        }
    double beta = sum > 0 ? pairs / (2 * sum) : 0;

    Graph graph(pixels + 2);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            int node = y * width + x;
            const unsigned char *p = image + y * stride + x * 3;
            if (seedSide[node] == 1)
                AddEdgePair(graph, source, node, Infinite, 0);
            else if (seedSide[node] == 2)
                AddEdgePair(graph, node, sink, Infinite, 0);
            else
            {
                double toFore = NearestColourDistance(p, foreColours);
                double toBack = NearestColourDistance(p, backColours);
                double foreLikeness = toFore + toBack > 0 ? toBack / (toFore + toBack) : 0.5;
                long toSource = (long)(foreLikeness * Scale); // a tie leans to the background
                AddEdgePair(graph, source, node, toSource, 0);
                AddEdgePair(graph, node, sink, Scale - toSource, 0);
            }
            if (x + 1 < width)
            {
                long weight = std::lround(Scale * Lambda * std::exp(-beta * SquaredColourDistance(p, p + 3)));
                AddEdgePair(graph, node, node + 1, weight, weight);
            }
            if (y + 1 < height)
            {
                long weight = std::lround(Scale * Lambda * std::exp(-beta * SquaredColourDistance(p, p + stride)));
                AddEdgePair(graph, node, node + width, weight, weight);
            }
        }

    boykov_kolmogorov_max_flow(graph, source, sink);

    // After the flow the source (foreground) tree is black.
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            unsigned char value = get(vertex_color, graph, y * width + x) == color_traits<default_color_type>::black() ? 255 : 0;
            unsigned char *m = mask + y * maskStride + x * 3;
            m[0] = m[1] = m[2] = value;
        }
}
